namespace Privenex.Adapters.Windows;

/// <summary>
/// An app the apps adapter may launch: the file handed to the shell, the process names that are
/// its own, and the standalone paths that show it is installed.
/// </summary>
public sealed record AppRegistration(string AppId, string DisplayName, string LaunchFile,
    IReadOnlyList<string> ProcessNames, IReadOnlyList<string> HealthPaths)
{
    /// <summary>The frame that hosts packaged (UWP) apps such as Windows 11 Calculator.</summary>
    public const string UwpFrameClass = "ApplicationFrameWindow";
    public const string UwpFrameHost = "ApplicationFrameHost";

    /// <summary>
    /// Whether a window is this app's: its process is one of <see cref="ProcessNames"/>, or it is
    /// the packaged-app frame. A module in the WindowsApps alias folder never matches.
    /// </summary>
    public bool Matches(string className, string? mainModulePath)
    {
        if (string.IsNullOrEmpty(mainModulePath) ||
            mainModulePath.Replace('/', '\\').Contains(@"\Microsoft\WindowsApps\", StringComparison.OrdinalIgnoreCase))
            return false;
        var file = mainModulePath[(mainModulePath.LastIndexOfAny(['\\', '/']) + 1)..];
        var stem = file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? file[..^4] : file;
        return ProcessNames.Contains(stem, StringComparer.OrdinalIgnoreCase) ||
               (className == UwpFrameClass && stem.Equals(UwpFrameHost, StringComparison.OrdinalIgnoreCase));
    }
}
