using System.Runtime.InteropServices;

namespace Privenex.Adapters.Windows;

/// <summary>
/// The user's known folders by key: documents, downloads, desktop, pictures, music, videos.
/// Null when the key is unknown or the folder has no path on this PC.
/// </summary>
public interface IKnownFolders
{
    string? Resolve(string key);

    /// <summary>
    /// A second place the same folder lives, such as the local profile folder when the folder
    /// is redirected elsewhere (OneDrive); null when there is none.
    /// </summary>
    string? ResolveSecondary(string key);
}

/// <summary>Known folders from the shell (SHGetKnownFolderPath). Windows only.</summary>
public sealed class Win32KnownFolders : IKnownFolders
{
    public static readonly Win32KnownFolders Instance = new();

    private const uint KfFlagDefaultPath = 0x00000400, KfFlagNotParentRelative = 0x00000200;

    private static readonly Dictionary<string, Guid> Ids = new(StringComparer.Ordinal)
    {
        ["documents"] = new("FDD39AD0-238F-46AF-ADB4-6C85480369C7"),
        ["downloads"] = new("374DE290-123F-4565-9164-39C4925E467B"),
        ["desktop"] = new("B4BFCC3A-DB2C-424C-B029-7FE99A87C641"),
        ["pictures"] = new("33E28130-4E1E-4676-835A-98395C3BC3BB"),
        ["music"] = new("4BD8D571-6D19-48D3-BE97-422220080E43"),
        ["videos"] = new("18989B1D-99B5-455B-841C-AB7C74E4DDFC"),
    };

    public string? Resolve(string key) => Ids.TryGetValue(key, out var id) ? Get(id, 0) : null;

    public string? ResolveSecondary(string key)
    {
        if (!Ids.TryGetValue(key, out var id)) return null;
        var local = Get(id, KfFlagDefaultPath | KfFlagNotParentRelative);
        return local is not null && Directory.Exists(local) &&
               !ExplorerAdapter.SamePath(local, Get(id, 0)) ? local : null;
    }

    private static string? Get(Guid id, uint flags)
    {
        if (!OperatingSystem.IsWindows()) return null;
        if (SHGetKnownFolderPath(id, flags, 0, out var p) != 0) return null;
        try { return Marshal.PtrToStringUni(p); }
        finally { Marshal.FreeCoTaskMem(p); }
    }

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags,
        nint token, out nint path);
}
