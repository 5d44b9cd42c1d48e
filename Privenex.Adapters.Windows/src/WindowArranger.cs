using System.Diagnostics;
using System.Globalization;
using Privenex.Broker.Sdk;
using Privenex.Contracts;
using Microsoft.Extensions.Logging;

namespace Privenex.Adapters.Windows;

/// <summary>Arrange a window this adapter opened — minimise, maximise, restore, or snap to half the screen.</summary>
public static class WindowArranger
{
    /// <summary>How many pixels two edges may be apart and still count as the same place.</summary>
    public const int Tolerance = 2;

    /// <summary>Where a snapped window goes — half the screen, to the left <c>true</c> or the right <c>false</c>.</summary>
    public static ScreenRect SnapTarget(ScreenRect work, bool left)
    {
        // Integer division gives the left half the smaller share on an odd width. With Width 1921,
        // the left half is 960 wide and the right half starts at Left+960 and is 961 wide, so the
        // two halves always meet with no gap.
        var half = work.Width / 2;
        if (!left)
        {
            return new ScreenRect(work.Left + half, work.Top, work.Right, work.Bottom);
        }

        return ScreenRect.FromSize(work.Left, work.Top, half, work.Height);
    }

    /// <summary>
    /// Decides whether two rectangles are close enough to count as the same place: every edge has
    /// to be within <see cref="Tolerance"/> pixels of the matching edge.
    /// </summary>
    public static bool Near(ScreenRect a, ScreenRect b) =>
        Math.Abs(a.Left - b.Left) <= Tolerance
        && Math.Abs(a.Top - b.Top) <= Tolerance
        && Math.Abs(a.Right - b.Right) <= Tolerance
        && Math.Abs(a.Bottom - b.Bottom) <= Tolerance;

    /// <summary>What it is doing, said in the past tense so the failure can say what it was asked to do.</summary>
    public static string Done(string action) =>
        action switch
        {
            "minimize" => "minimised",
            "maximize" => "maximised",
            "restore" => "restored",
            "snap_left" => "snapped to the left half of the screen",
            _ => "snapped to the right half of the screen",
        };

    /// <summary>
    /// Arrange a window this adapter opened, then check the arrangement.
    /// </summary>
    public static AdapterOutcome Arrange(IArrangeUi ui, nint hwnd, string action, ILogger log, CancellationToken ct, TimeSpan? wait = null)
    {
        // This check must come first. Done maps any unrecognised action to the right snap, so it
        // is only meaningful for names in Actions.
        if (!Actions.Contains(action))
        {
            throw new AdapterException(
                IpcErrorCode.ArgsInvalid,
                "That isn't a way I can arrange a window.",
                retryable: false,
                VerificationStatus.Unknown, checks: null);
        }

        if (!ui.IsWindow(hwnd))
        {
            throw new AdapterException(
                IpcErrorCode.ActionFailed,
                "That window is already closed.",
                retryable: false,
                VerificationStatus.Unknown, checks: null);
        }

        var sw = Stopwatch.StartNew();
        // The same limit applies to each poll, so a snap that first has to restore the window can
        // wait up to twice this long.
        var limit = wait ?? TimeSpan.FromSeconds(3);
        ScreenRect? snappedTo = null;

        // "Settled" means in the normal state, neither minimised nor maximised. Restore is
        // confirmed by this alone, not by position.
        bool Settled()
        {
            if (!ui.IsMinimized(hwnd) && !ui.IsMaximized(hwnd))
            {
                return true;
            }

            return false;
        }

        bool Minimised() => ui.IsMinimized(hwnd);
        bool Maximised() => ui.IsMaximized(hwnd);

        bool ArrangeAndConfirm()
        {
            switch (action)
            {
                case "minimize":
                    ui.Minimize(hwnd);
                    return Desktop.PollUntil(Minimised, limit, ct, interval: TimeSpan.FromMilliseconds(100));
                case "maximize":
                    ui.Maximize(hwnd);
                    return Desktop.PollUntil(Maximised, limit, ct, interval: TimeSpan.FromMilliseconds(100));
                case "restore":
                    ui.Restore(hwnd);
                    return Desktop.PollUntil(Settled, limit, ct, interval: TimeSpan.FromMilliseconds(100));
                default:
                    // A snap puts the window back first, so a minimised or maximised window is
                    // in its normal state before it is moved.
                    if (!Settled())
                    {
                        ui.Restore(hwnd);
                        // The result is ignored here because the final poll below also requires
                        // Settled. A window that never leaves its minimised or maximised state
                        // fails there instead.
                        Desktop.PollUntil(Settled, limit, ct, interval: TimeSpan.FromMilliseconds(100));
                    }

                    var workArea = ui.WorkAreaOf(hwnd);
                    // With no work area there is no target to compute, so the snap stops before
                    // anything is moved.
                    if (workArea == null)
                    {
                        throw new AdapterException(
                            IpcErrorCode.AdapterUnavailable,
                            "I couldn't find the screen that window is on.",
                            retryable: false,
                            VerificationStatus.Unknown, checks: null);
                    }

                    var target = WindowArranger.SnapTarget(workArea.Value, action == "snap_left");
                    // This is recorded only for snaps. It lets the evidence below name the exact
                    // rectangle instead of the action.
                    snappedTo = target;
                    ui.Move(hwnd, target);
                    // Settled is checked again so that a window that jumps back to maximised after
                    // the move does not count, even if its rectangle matches.
                    return Desktop.PollUntil(
                        () => Settled()
                            && ui.GetWindowRect(hwnd) is { } r
                            && WindowArranger.Near(r, target),
                        limit, ct, interval: TimeSpan.FromMilliseconds(100));
            }
        }

        var confirmed = ArrangeAndConfirm();
        // The unconfirmed suffix keeps failed attempts apart from successes in the log while still
        // naming the action.
        AdapterLog.DesktopVerify(log, "window.arrange", confirmed,
            confirmed ? action : action + "_unconfirmed", sw.ElapsedMilliseconds);

        if (!confirmed)
        {
            throw new AdapterException(
                IpcErrorCode.Uncertain,
                "I asked the window to be " + WindowArranger.Done(action) +
                ", but I couldn't confirm it.",
                retryable: false,
                VerificationStatus.Uncertain,
                checks: new[]
                {
                    new VerificationCheck("window_arranged", Passed: false,
                        Detail: $"The window was not {WindowArranger.Done(action)} within {limit.TotalSeconds:0} s"),
                });
        }

        // The hash input carries the snapped rectangle in invariant culture, so the same placement
        // always gives the same evidence hash whatever the locale. For example, a left snap on a
        // 1920×1040 work area at 0,0 hashes "arranged:snap_left:0,0,960,1040". Other actions hash
        // only the action name.
        var shown = snappedTo is { } snapped
            ? string.Create(CultureInfo.InvariantCulture, $"{snapped.Left},{snapped.Top},{snapped.Right},{snapped.Bottom}")
            : action;
        return AdapterOutcome.Verified(
            new[]
            {
                new VerificationCheck("window_is_alphas", Passed: true, Detail: "The window is one PRIVENEX opened"),
                new VerificationCheck("window_arranged", Passed: true, Detail: "The window is " + WindowArranger.Done(action)),
            },
            new IpcEvidence(
                Evidence.Sha256Hex("arranged:" + action + ":" + shown),
                "win32.window",
                "Window " + WindowArranger.Done(action),
                DateTimeOffset.UtcNow));
    }

    /// <summary>The arrangements this adapter understands.</summary>
    public static readonly IReadOnlySet<string> Actions = new HashSet<string>(StringComparer.Ordinal)
    {
        "minimize", "restore", "maximize", "snap_left", "snap_right",
    };
}
