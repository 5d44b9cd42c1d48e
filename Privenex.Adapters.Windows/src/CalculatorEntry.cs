using System.Diagnostics;
using System.Globalization;
using Privenex.Broker.Sdk;
using Privenex.Contracts;
using Microsoft.Extensions.Logging;

namespace Privenex.Adapters.Windows;

/// <summary>
/// Enters a calculation the user asked for (calculator.enter) deterministically: the
/// trusted plan is built by <see cref="CalculatorMath"/> (an independent decimal expression
/// evaluator, precedence + divide-by-zero), keys are pressed through UIA
/// on the button <em>AutomationId</em>s, and the keys only count as right if the Calculator's
/// own display then reads the value the trusted side computed — read back before the action
/// returns. No model arithmetic, no synthesized input, and no clipboarding of the displayed
/// value.
/// </summary>
public static class CalculatorEntry
{
    public const string StandardMode = "Standard";
    public const string ScientificMode = "Scientific";

    public const string ResultPrefix = "Calculator result: ";

    public static AdapterOutcome Enter(
        ICalculatorUi ui, IArrangeUi arrange, nint hwnd, string expression,
        CultureInfo culture, ILogger log, CancellationToken ct, TimeSpan? wait = null)
    {
        // The plan is built before any window is touched, so an expression the evaluator rejects
        // fails without pressing a button.
        var plan = CalculatorMath.Plan(expression);
        // Five seconds by default, shared by the restore, display, mode and clear waits; the final
        // readback uses its own three seconds.
        var timeout = wait ?? TimeSpan.FromSeconds(5);
        var elapsed = Stopwatch.StartNew();

        if (arrange.IsMinimized(hwnd))
        {
            arrange.Restore(hwnd);
            // The result of this wait is not checked; an unrestored window is caught by the
            // display poll below.
            Desktop.PollUntil(() => !arrange.IsMinimized(hwnd), timeout, ct, interval: TimeSpan.FromMilliseconds(100));
        }

        // UIA invoke works on a background window (no focus needed, unlike Notepad's
        // SendKeys): bring it forward so the user sees PRIVENEX doing exactly this.
        ui.BringToFront(hwnd);

        // A null display means the results element is not found yet, so this doubles as the check
        // that the UI tree is reachable.
        if (!Desktop.PollUntil(() => ui.ReadDisplay(hwnd) is not null, timeout, ct, interval: TimeSpan.FromMilliseconds(150)))
        {
            AdapterLog.DesktopVerify(log, "calculator.enter", false, "display_not_found", elapsed.ElapsedMilliseconds);
            throw new AdapterException(IpcErrorCode.DesktopNotReady,
                "I couldn't reach the Calculator's buttons.", retryable: true);
        }

        // Mode is settled before clearing, since switching the view can change what the display
        // shows.
        EnsureMode(ui, hwnd, plan, timeout, log, elapsed, ct);
        // Clearing must come before any key, otherwise the pressed keys would extend whatever
        // value is already on the display.
        Clear(ui, hwnd, culture, timeout, log, elapsed, ct);

        foreach (var key in plan.Buttons)
        {
            // Cancellation is checked between presses, so a cancel can leave a partial entry on
            // the display.
            ct.ThrowIfCancellationRequested();
            if (!ui.Invoke(hwnd, key))
            {
                AdapterLog.DesktopVerify(log, "calculator.enter", false, "button_failed", elapsed.ElapsedMilliseconds);
                throw new AdapterException(IpcErrorCode.DesktopNotReady,
                    "A Calculator button didn't respond, so the calculation may be incomplete.", retryable: true,
                    verification: VerificationStatus.Failed,
                    checks: [new VerificationCheck("buttons_pressed", false, "A Calculator button could not be pressed")]);
            }
        }

        // Shown and readable are captured from the last poll so the outcome can tell an unreadable
        // display from a wrong value.
        DisplayNumber shown = default;
        var readable = false;
        // The display can lag the last Invoke, so it is polled until it parses and matches rather
        // than read once.
        var matched = Desktop.PollUntil(() =>
        {
            readable = CalculatorMath.TryParseDisplay(ui.ReadDisplay(hwnd), culture, out shown);
            return readable && CalculatorMath.Matches(plan.Expected, shown);
        }, TimeSpan.FromSeconds(3), ct, interval: TimeSpan.FromMilliseconds(100));

        AdapterLog.DesktopVerify(
            log, "calculator.enter", matched,
            matched ? (plan.Mode == CalculatorMode.Scientific ? "match_scientific" : "match_standard")
                    : (readable ? "mismatch" : "unreadable"),
            elapsed.ElapsedMilliseconds);

        // This check is always true here: EnsureMode either reached the needed mode or threw.
        var modeCheck = new VerificationCheck(
            "calculator_mode", true,
            plan.Mode == CalculatorMode.Scientific
                ? "Entered in Scientific mode (normal operator precedence)"
                : "Entered in Standard mode");

        if (!matched)
        {
            throw new AdapterException(IpcErrorCode.VerificationFailed,
                readable
                    ? "The Calculator shows a different result than I worked out, so I can't confirm it."
                    : "I couldn't read the Calculator's result.",
                verification: VerificationStatus.Failed,
                checks:
                [
                    new VerificationCheck("window_is_alphas", true, "The Calculator is one PRIVENEX opened"),
                    modeCheck,
                    new VerificationCheck("buttons_pressed", true,
                        $"{plan.Buttons.Count} Calculator buttons pressed"),
                    new VerificationCheck("display_matches", false, readable
                        ? "The display differs from the independently computed value"
                        : "The display could not be read"),
                ]);
        }

        // Prefer the Calculator's own rendering of the value; fall back to our computed
        // value if it matches.
        var canonicalResult = shown.Value == plan.Expected
            ? CalculatorMath.Format(plan.Expected)
            : CalculatorMath.Format(shown.Value);

        // The evidence hash covers the canonical expression and the formatted result, so the same
        // calculation yields the same hash.
        return AdapterOutcome.Verified(
            [
                new VerificationCheck("window_is_alphas", true, "The Calculator is one PRIVENEX opened"),
                modeCheck,
                new VerificationCheck("buttons_pressed", true,
                    $"{plan.Buttons.Count} Calculator buttons pressed"),
                new VerificationCheck("display_matches", true,
                    "The display equals the independently computed value"),
            ],
            new IpcEvidence(
                Evidence.Sha256Hex("calculator:" + plan.Canonical + "=" + canonicalResult),
                "uia.calculator",
                ResultPrefix + canonicalResult,
                DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Ensures a mode that can carry the plan: Scientific plans need the Scientific view,
    /// a percent key needs the Standard view, and any other plan runs in either, so the
    /// Standard view is only chosen when neither is showing. The mode is only switched when
    /// needed and the switch is waited on.
    /// </summary>
    private static void EnsureMode(
        ICalculatorUi ui, nint hwnd, CalculatorPlan plan, TimeSpan timeout,
        ILogger log, Stopwatch sw, CancellationToken ct)
    {
        // Local functions so the post-switch poll re-reads the live button set each time.
        bool Scientific() => IsScientific(ui, hwnd);
        bool Standard() => IsStandard(ui, hwnd);

        var isScientific = Scientific();
        // Standard is probed only when Scientific is not showing, since the two views are told
        // apart by the parenthesis button.
        var isStandard = !isScientific && Standard();

        // Plans without percent or Scientific needs accept either view; null means no switch, and
        // Standard is chosen only when neither view is recognised.
        var needs = plan.Buttons.Contains("percentButton")
            ? StandardMode // % needs the Standard view
            : plan.Mode == CalculatorMode.Scientific ? ScientificMode : (isScientific || isStandard) ? null : StandardMode;
        if (needs is null || (needs == ScientificMode && isScientific) || (needs == StandardMode && isStandard))
        {
            return;
        }

        // SelectMode returning true only means the list item was selected, so the view is polled
        // until its buttons appear.
        var invoked = ui.SelectMode(hwnd, needs) && Desktop.PollUntil(
            () => needs == ScientificMode ? Scientific() : Standard(),
            timeout, ct, interval: TimeSpan.FromMilliseconds(150));

        AdapterLog.DesktopVerify(log, "calculator.mode", invoked, needs == ScientificMode ? "scientific" : "standard",
            sw.ElapsedMilliseconds);

        if (!invoked)
        {
            throw new AdapterException(IpcErrorCode.DesktopNotReady,
                $"I couldn't switch the Calculator to {needs} mode for this calculation.", retryable: true);
        }
    }

    /// <summary>
    /// Scientific is recognised by parenthesis and pi buttons both being present.
    /// </summary>
    public static bool IsScientific(ICalculatorUi ui, nint hwnd) => ui.Has(hwnd, "openParenthesisButton") && ui.Has(hwnd, "piButton");

    /// <summary>
    /// Standard requires percent and square root and the absence of a parenthesis button, so it is
    /// never reported while Scientific is showing.
    /// </summary>
    public static bool IsStandard(ICalculatorUi ui, nint hwnd) => ui.Has(hwnd, "percentButton") && ui.Has(hwnd, "squareRootButton") && !ui.Has(hwnd, "openParenthesisButton");

    private static void Clear(
        ICalculatorUi ui, nint hwnd, CultureInfo culture, TimeSpan timeout,
        ILogger log, Stopwatch sw, CancellationToken ct)
    {
        // Up to three tries; when clear is not invokable, clear entry is pressed instead before
        // retrying.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            if (ui.Invoke(hwnd, "clearButton"))
            {
                break;
            }

            ui.Invoke(hwnd, "clearEntryButton");
        }

        // Success is judged by the display reading zero, not by the Invoke results above.
        var cleared = Desktop.PollUntil(() =>
            CalculatorMath.TryParseDisplay(ui.ReadDisplay(hwnd), culture, out var d) && d.Value == 0m,
            timeout, ct, interval: TimeSpan.FromMilliseconds(100));

        if (!cleared)
        {
            AdapterLog.DesktopVerify(log, "calculator.clear", false, "not_zero", sw.ElapsedMilliseconds);
            throw new AdapterException(IpcErrorCode.DesktopNotReady,
                "I couldn't clear the Calculator first, so I didn't enter anything.", retryable: true);
        }
    }
}
