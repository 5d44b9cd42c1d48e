using Privenex.Broker.Sdk;
using Privenex.Contracts;

namespace Privenex.Adapters.Windows;

public sealed partial class ScreenCaptureAdapter
{
    /// <summary>The window of this task's session, whichever adapter opened it, while it is still there.</summary>
    private nint OwnWindow(AdapterInvocation inv, string sessionKey)
    {
        if (inv.Sessions.TryGet(sessionKey, out var handle) && handle.Hwnd != 0 && _ui.IsWindow(handle.Hwnd))
            return handle.Hwnd;
        AdapterLog.DesktopVerify(_log, inv.Capability, false, "unknown_session_or_window");
        throw new AdapterException(IpcErrorCode.ArgsInvalid,
            "I can only capture a window I opened for this task, and that one isn't open.");
    }
}
