using Privenex.Broker.Sdk;
using Privenex.Contracts;
using Microsoft.Extensions.Logging;

namespace Privenex.Adapters.Windows;

internal static partial class Desktop
{
    /// <summary>
    /// The window a step's "sessionKey" names: a session this task claimed for a desktop window
    /// that is still there; anything else is unknown_session_or_window.
    /// </summary>
    public static (string Key, DesktopSession Session, nint Hwnd) RequireOwnWindow(IDesktopUi ui,
        AdapterInvocation inv, ILogger log)
    {
        var key = inv.RequireString("sessionKey");
        if (inv.Sessions.TryGet(key, out var handle) && handle.State is DesktopSession session &&
            handle.Hwnd != 0 && ui.IsWindow(handle.Hwnd))
            return (key, session, handle.Hwnd);
        AdapterLog.DesktopVerify(log, inv.Capability, false, "unknown_session_or_window");
        throw new AdapterException(IpcErrorCode.OwnershipMismatch,
            "That window isn't one I opened for this task, or it's already closed.");
    }
}
