using System.Runtime.InteropServices;
using Privenex.Broker.Sdk;

namespace Privenex.Broker;

/// <summary>
/// Whether a session's window still exists. A session without a window of its own (Hwnd 0, such as
/// an Excel workbook) is never pruned for this.
/// </summary>
public static class WindowLiveness
{
    /// <summary>The user32 check on Windows; elsewhere no window can be asked about, so it is alive.</summary>
    public static bool IsAlive(SessionHandle session) =>
        session.Hwnd == 0 || !OperatingSystem.IsWindows() || IsWindow(session.Hwnd);

    /// <summary>The check through a desktop seam's own window test.</summary>
    public static Func<SessionHandle, bool> Using(Func<nint, bool> isWindow) =>
        session => session.Hwnd == 0 || isWindow(session.Hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindow(nint hWnd);
}
