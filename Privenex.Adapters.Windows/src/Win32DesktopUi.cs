using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Automation;

namespace Privenex.Adapters.Windows;

/// <summary>The live desktop through user32, the shell and UI Automation. Windows only.</summary>
public sealed class Win32DesktopUi : IDesktopUi
{
    private const uint GwOwner = 4;

    public bool FileExists(string path) => File.Exists(path);

    /// <summary>Visible, unowned top-level windows, in z-order.</summary>
    public IReadOnlyList<TopWindow> ListTopWindows()
    {
        var windows = new List<TopWindow>();
        Native.EnumWindows((hwnd, _) =>
        {
            if (Native.IsWindowVisible(hwnd) && Native.GetWindow(hwnd, GwOwner) == 0)
                windows.Add(new TopWindow(hwnd, Native.ProcessId(hwnd), Native.ClassName(hwnd)));
            return true;
        }, 0);
        return windows;
    }

    public void ShellLaunch(string file, string? arguments = null)
    {
        using var _ = Process.Start(new ProcessStartInfo(file, arguments ?? string.Empty) { UseShellExecute = true });
    }

    public ProcessIdentity GetProcessIdentity(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return new ProcessIdentity(process.ProcessName, Native.ProcessImagePath(processId));
        }
        catch (ArgumentException) { return new ProcessIdentity(null, null); }
    }

    public bool IsResponsive(nint hwnd) => Native.IsResponsive(hwnd, 1000);
    public bool IsWindow(nint hwnd) => Native.IsWindow(hwnd);
    public bool IsWindowEnabled(nint hwnd) => Native.IsWindowEnabled(hwnd);
    public bool PostClose(nint hwnd) => Native.PostMessage(hwnd, Native.WmClose);

    public int CountBrowserTabs(nint hwnd)
    {
        try
        {
            return AutomationElement.FromHandle(hwnd).FindAll(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.TabItem)).Count;
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or ArgumentException) { return 0; }
    }

    /// <summary>The window's own process and those of its child windows (a packaged app runs inside the frame's child).</summary>
    public IReadOnlyList<string> ProcessNamesInWindow(nint hwnd)
    {
        var pids = new HashSet<int> { Native.ProcessId(hwnd) };
        Native.EnumChildWindows(hwnd, (child, _) => { pids.Add(Native.ProcessId(child)); return true; }, 0);
        return pids.Select(pid => GetProcessIdentity(pid).Name).OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>The text of the browser's address bar: the first edit box named as one.</summary>
    public string? ReadBrowserAddress(nint hwnd)
    {
        try
        {
            foreach (AutomationElement edit in AutomationElement.FromHandle(hwnd).FindAll(TreeScope.Descendants,
                         new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit)))
            {
                if (!edit.Current.Name.Contains("address", StringComparison.OrdinalIgnoreCase)) continue;
                return edit.TryGetCurrentPattern(ValuePattern.Pattern, out var value)
                    ? ((ValuePattern)value).Current.Value : null;
            }
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or ArgumentException or InvalidOperationException) { }
        return null;
    }

    /// <summary>Each File Explorer view the shell knows (tabs share their window's handle), with its folder.</summary>
    public IReadOnlyList<ShellView> ListExplorerViews() => StaThread.Run(() =>
    {
        var views = new List<ShellView>();
        var shellType = Type.GetTypeFromProgID("Shell.Application");
        if (shellType is null) return views;
        dynamic shell = Activator.CreateInstance(shellType)!;
        try
        {
            dynamic windows = shell.Windows();
            int count = (int)windows.Count;
            for (var i = 0; i < count; i++)
            {
                try
                {
                    dynamic? item = windows.Item(i);
                    if (item is null) continue;
                    string fullName = (string)item.FullName;
                    if (!fullName.EndsWith("explorer.exe", StringComparison.OrdinalIgnoreCase)) continue;
                    string? path = null;
                    try { path = (string?)item.Document.Folder.Self.Path; }
                    catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
                    views.Add(new ShellView((nint)(long)item.HWND, path));
                }
                catch (Exception ex) when (ex is COMException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException or InvalidCastException) { }
            }
        }
        finally { Marshal.FinalReleaseComObject(shell); }
        return views;
    });

    public string? KnownFolderPath(string key) => Win32KnownFolders.Instance.Resolve(key);
    public string? KnownFolderSecondaryPath(string key) => Win32KnownFolders.Instance.ResolveSecondary(key);

    public bool TitleContains(nint hwnd, string text) =>
        Native.WindowText(hwnd).Contains(text, StringComparison.OrdinalIgnoreCase);
}
