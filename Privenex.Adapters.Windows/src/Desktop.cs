using System.Runtime.ExceptionServices;
using Privenex.Broker.Sdk;
using Privenex.Contracts;
using Microsoft.Extensions.Logging;

namespace Privenex.Adapters.Windows;

/// <summary>
/// The shared vocabulary of the desktop adapters (window control, and the
/// per-app presets): the own-window ownership guard, verified window close, the
/// no-silent-recovery duplicate-open rule, one-step undo claiming and the
/// uncertain/unsent exception shapes. Window mechanics go through
/// <see cref="IDesktopUi"/> or the typed <see cref="Native"/> wrappers.
/// The adapter family is Windows-only
/// (the broker factory registers it only on Windows), so it ships no runtime
/// gate.
/// </summary>
internal static partial class Desktop
{
    /// <summary>
    /// Polls <paramref name="condition"/> until it holds or the timeout is
    /// spent — the honest-wait shape for window/child-HWND arrival that no UIA
    /// event is guaranteed to back. Returns false on timeout (the caller turns
    /// that into precondition_not_met).
    /// </summary>
    public static bool PollUntil(Func<bool> condition, TimeSpan timeout, CancellationToken ct,
        TimeSpan? interval = null)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            if (condition()) return true;
            if (DateTime.UtcNow >= deadline) return false;
            ct.ThrowIfCancellationRequested();
            Thread.Sleep(interval ?? TimeSpan.FromMilliseconds(200));
        }
    }

    /// <summary>
    /// Waits until a window answers messages again (SendMessageTimeout-based
    /// liveness) — the buried-window check shared by the owned control, the own
    /// browse and the preset key paths, polled rather than trusted at once (a
    /// window just brought forward may still be waking). False when it never
    /// answers.
    /// </summary>
    public static bool Responsive(IDesktopUi ui, nint hwnd, CancellationToken ct) => PollUntil(
        () => ui.IsResponsive(hwnd), TimeSpan.FromSeconds(4), ct, TimeSpan.FromMilliseconds(400));

    /// <summary>
    /// Records the window an open produced: the duplicate-idempotency entry plus
    /// the one-step close handle. First free slot wins.
    /// </summary>
    public static void ClaimSession(AdapterInvocation inv, string sessionKey, SessionHandle handle)
    {
        if (!inv.Sessions.TryAdd(sessionKey, handle))
            throw new AdapterException(IpcErrorCode.ActionFailed,
                "That window is already open for this task.",
                verification: VerificationStatus.Failed);
    }

    /// <summary>
    /// A repeated open for a surface this task already holds refuses without
    /// opening another (minimized is as open as visible — NO SILENT RECOVERY:
    /// presenting the owned window is never a second open).
    /// </summary>
    public static void RejectDuplicate(AdapterInvocation inv, string sessionKey)
    {
        if (inv.Sessions.TryGet(sessionKey, out _))
            throw new AdapterException(IpcErrorCode.ActionFailed,
                "That window is already open for this task.",
                verification: VerificationStatus.Failed);
    }

    /// <summary>
    /// The shared body of <c>window_close</c> and the per-app close paths:
    /// resolve the claimed window (ownership), ask the app to close it
    /// (WM_CLOSE), wait for it to go — and
    /// NEVER act past a modal: a window still there and disabled
    /// has a dialog open (save prompt), so the adapter leaves the
    /// window open, uncertain on window_closed. <paramref name="refuse"/> is the
    /// kind's pre-close refusal, evaluated once the window is proven owned.
    /// </summary>
    public static AdapterOutcome CloseOwnWindow(IDesktopUi ui, AdapterInvocation inv, ILogger log,
        Func<DesktopSession, nint, string?> refuse, CancellationToken ct, TimeSpan? wait = null)
    {
        var (key, owned, hwnd) = RequireOwnWindow(ui, inv, log);
        if (refuse(owned, hwnd) is { } block)
        {
            AdapterLog.DesktopVerify(log, inv.Capability, false, "refused");
            throw new AdapterException(IpcErrorCode.ActionFailed,
                block,
                verification: VerificationStatus.Failed);
        }

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Never past a dialog: a disabled top window has a modal (a
        // save/confirm prompt) over it — answer/cancel first. (Notepad
        // children are enabled while "Save changes?" is up; the top window's
        // disabled state is the dialog_open tripwire.)
        if (!ui.IsWindowEnabled(hwnd))
        {
            AdapterLog.DesktopVerify(log, inv.Capability, false, "dialog_open", sw.ElapsedMilliseconds);
            throw new AdapterException(IpcErrorCode.UserActionRequired,
                "That window is waiting for an answer, so I left it open for you.",
                verification: VerificationStatus.Uncertain,
                checks: [new VerificationCheck("window_closed", false, "The window has a dialog open")]);
        }

        ui.PostClose(hwnd);
        if (!PollUntil(() => !ui.IsWindow(hwnd), wait ?? TimeSpan.FromSeconds(5), ct,
                TimeSpan.FromMilliseconds(150)))
        {
            var dialog = !ui.IsWindowEnabled(hwnd);
            AdapterLog.DesktopVerify(log, inv.Capability, false, dialog ? "dialog_open" : "still_open",
                sw.ElapsedMilliseconds);
            throw new AdapterException(IpcErrorCode.UserActionRequired, dialog
                    ? "The window asked a question before closing (for example, to save), so I left it open for you."
                    : "The window didn't close, so I left it as it is.",
                verification: VerificationStatus.Uncertain,
                checks: [new VerificationCheck("window_closed", false,
                    dialog ? "A dialog is waiting for an answer" : "The window is still open after 5 s")]);
        }

        // Claimed exactly once: the close
        // handle is spent, a repeat close is unknown_session_or_window.
        inv.Sessions.Remove(key);
        AdapterLog.DesktopVerify(log, inv.Capability, true, "closed", sw.ElapsedMilliseconds);
        return AdapterOutcome.Verified(
        [
            new VerificationCheck("window_closed", true, "The window PRIVENEX opened is closed"),
            new VerificationCheck("nothing_else_closed", true, "Only that window was asked to close")
        ], new IpcEvidence(Evidence.Sha256Hex("closed:" + owned.Kind + ":" + key), "win32.window",
            "Window closed", DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// The shared body of window_arrange (small windows) and spotify_arrange
    /// (Spotify's sibling layout): refuses a window that opened as a tab in an
    /// existing window, then arranges only the owned top window.
    /// </summary>
    public static AdapterOutcome ArrangeOwnWindow(IDesktopUi ui, IArrangeUi arrange, AdapterInvocation inv,
        ILogger log, CancellationToken ct)
    {
        var action = inv.RequireString("action");
        var (_, owned, hwnd) = RequireOwnWindow(ui, inv, log);
        if (!owned.NewTopLevelWindow)
        {
            AdapterLog.DesktopVerify(log, inv.Capability, false, "refused");
            throw new AdapterException(IpcErrorCode.ActionFailed,
                "That opened as a tab in a window you already had, so I left that window as it is.",
                verification: VerificationStatus.Failed);
        }

        return WindowArranger.Arrange(arrange, hwnd, action, log, ct);
    }

    public static AdapterException Uncertain(string message, params VerificationCheck[] checks) =>
        new(IpcErrorCode.Uncertain, message, verification: VerificationStatus.Uncertain, checks: checks);
}
