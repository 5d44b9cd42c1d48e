namespace Privenex.Adapters.Windows;

/// <summary>Window state and position through user32. Windows only.</summary>
public sealed class Win32PlacementUi : IArrangeUi, IPlacementUi
{
    private const int SwMinimize = 6, SwMaximize = 3, SwRestore = 9;
    private const uint SwpNoZOrder = 0x0004, SwpNoActivate = 0x0010, MonitorDefaultToNearest = 2;

    /// <summary>The title of the assistant's own window.</summary>
    public const string PrivenexTitle = "PRIVENEX";

    public nint FindPrivenexWindow() => Native.FindWindow(null, PrivenexTitle);
    public bool IsWindow(nint hwnd) => Native.IsWindow(hwnd);
    public bool IsMinimized(nint hwnd) => Native.IsIconic(hwnd);
    public bool IsMaximized(nint hwnd) => Native.IsZoomed(hwnd);

    public ScreenRect? GetWindowRect(nint hwnd) =>
        Native.GetWindowRect(hwnd, out var r) ? new ScreenRect(r.Left, r.Top, r.Right, r.Bottom) : null;

    public ScreenRect? WorkAreaOf(nint hwnd)
    {
        var monitor = Native.MonitorFromWindow(hwnd, MonitorDefaultToNearest);
        var info = new Native.MonitorInfo { Size = System.Runtime.InteropServices.Marshal.SizeOf<Native.MonitorInfo>() };
        if (monitor == 0 || !Native.GetMonitorInfo(monitor, ref info)) return null;
        return new ScreenRect(info.Work.Left, info.Work.Top, info.Work.Right, info.Work.Bottom);
    }

    public void Minimize(nint hwnd) => Native.ShowWindow(hwnd, SwMinimize);
    public void Maximize(nint hwnd) => Native.ShowWindow(hwnd, SwMaximize);
    public void Restore(nint hwnd) => Native.ShowWindow(hwnd, SwRestore);

    public bool Move(nint hwnd, ScreenRect rect) =>
        Native.SetWindowPos(hwnd, 0, rect.Left, rect.Top, rect.Width, rect.Height, SwpNoZOrder | SwpNoActivate);
}
