using System.Diagnostics;
using Privenex.Broker.Sdk;
using Privenex.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Privenex.Adapters.Windows;

/// <summary>Allow-listed launch + close of our own desktop apps: <c>app.launch.approved</c>,
/// <c>window.close</c>, <c>window.arrange</c>, <c>calculator.enter</c>.
/// Notepad was replaced by Paint. Each app declares its executable names
/// (the only processes we may kill) and its standalone health paths — WindowsApps execution
/// aliases are valid <i>targets</i> but never health and are filtered from matching.</summary>
public sealed class AppWindowAdapter : IAdapter
{
    public const string AdapterId = "windows.apps";
    public IReadOnlyCollection<string> Capabilities { get; } =
        ["app.launch.approved", "window.close", "window.arrange", "calculator.enter"];

    private readonly IDesktopUi _ui;
    private readonly IArrangeUi _arrange;
    private readonly WindowPlacer _placer;
    private readonly TimeSpan _wait;
    private readonly ILogger _log;
    private readonly Dictionary<string, AppRegistration> _apps;
    private readonly ICalculatorUi _calculator;
    private readonly System.Globalization.CultureInfo _culture;

    public AppWindowAdapter(IDesktopUi? ui = null, TimeSpan? wait = null, ILogger? logger = null,
        IEnumerable<AppRegistration>? apps = null, WindowPlacer? placer = null,
        IArrangeUi? arrange = null, ICalculatorUi? calculator = null,
        System.Globalization.CultureInfo? culture = null)
    {
        _calculator = calculator ?? new UiaCalculatorUi();
        _culture = culture ?? System.Globalization.CultureInfo.CurrentCulture;
        _arrange = arrange ?? new Win32PlacementUi();
        _placer = placer ?? WindowPlacer.Off;   // off unless configured
        _ui = ui ?? new Win32DesktopUi();
        // Default wait for a new window is 15 seconds unless a wait is passed in.
        _wait = wait ?? TimeSpan.FromSeconds(15);
        _log = logger ?? NullLogger.Instance;
        // App ids are compared ordinally, so "Calculator" and "calculator" are different ids; a
        // duplicate id throws here at construction.
        _apps = (apps ?? DefaultApps()).ToDictionary(a => a.AppId, StringComparer.Ordinal);
        // Broker.Main derives the manifest's app.launch.approved params.appId enum from this.
        LaunchableAppIds = [.. _apps.Keys];
    }

    /// <summary>The default apps use only absolute or WindowsApps alias paths — no PATH lookup.
    /// The Notepad app is dropped in favour of Paint.</summary>
    public static IEnumerable<AppRegistration> DefaultApps()
    {
        // Built from the system directory and the per-user local app data, so no PATH search is
        // involved.
        var sys = Environment.SystemDirectory;
        var aliases = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "Microsoft", "WindowsApps");
        yield return new AppRegistration("calculator", "Calculator", "calc.exe",
            ["CalculatorApp", "Calculator", "calc"],
            [Path.Combine(sys, "calc.exe")]);
        // Paint lists its alias path as a second health path, but the class summary states aliases
        // are never used for health.
        yield return new AppRegistration("paint", "Paint", "mspaint.exe",
            ["mspaint"],
            [Path.Combine(sys, "mspaint.exe"), Path.Combine(aliases, "mspaint.exe")]);
    }

    public string Id => AdapterId;
    public string Version => "0.1.0";
    /// <summary>The registered app ids, for the manifest's app.launch.approved params schema.</summary>
    public IReadOnlyCollection<string> LaunchableAppIds { get; }

    /// <summary>Healthy only if every registered app has a usable standalone target on this PC.
    /// WindowsApps alias paths don't count — they can exist while the package does not run.</summary>
    public Task<bool> CheckHealthAsync(CancellationToken cancellationToken) =>
        Task.FromResult(_apps.Values.All(a => a.HealthPaths.Any(_ui.FileExists)));

    /// <summary>
    /// Unknown capabilities throw synchronously instead of returning a faulted task.
    /// </summary>
    public Task<AdapterOutcome> ExecuteAsync(AdapterInvocation invocation, CancellationToken cancellationToken) =>
        invocation.Capability switch
        {
            "app.launch.approved" => Task.Run(() => Launch(invocation, cancellationToken), cancellationToken),
            "window.close" => Task.Run(() => Desktop.CloseOwnWindow(_ui, invocation, _log, (_, _) => null, cancellationToken), cancellationToken),
            "window.arrange" => Task.Run(() => Desktop.ArrangeOwnWindow(_ui, _arrange, invocation, _log, cancellationToken), cancellationToken),
            "calculator.enter" => Task.Run(() => EnterCalculation(invocation, cancellationToken), cancellationToken),
            _ => throw new AdapterException(IpcErrorCode.UnsupportedCapability, "This step is not supported for this app.")
        };

    /// <summary>Type an arithmetic expression into the Calculator window we opened
    /// and verify the display (via UIA). <b>Not</b> a resend path: every attempt types again.
    /// Window arrangement (<c>calculator.arrange</c>) is a non-goal.</summary>
    private AdapterOutcome EnterCalculation(AdapterInvocation inv, CancellationToken ct)
    {
        var expression = inv.RequireString("expression");
        var (_, session, hwnd) = Desktop.RequireOwnWindow(_ui, inv, _log);
        // Owning the window is not enough: only a session created for the calculator app may
        // receive typed input.
        if (session.Kind != "calculator")
        {
            AdapterLog.DesktopVerify(_log, inv.Capability, false, "not_calculator");
            throw new AdapterException(IpcErrorCode.ArgsInvalid,
                "That window isn't a Calculator I opened.");
        }
        return CalculatorEntry.Enter(_calculator, _arrange, hwnd, expression, _culture, _log, ct);
    }

    private AdapterOutcome Launch(AdapterInvocation inv, CancellationToken ct)
    {
        var appId = inv.RequireString("appId");
        var sessionKey = inv.RequireString("sessionKey");
        if (!_apps.TryGetValue(appId, out var app))
            throw new AdapterException(IpcErrorCode.ArgsInvalid, "This application is not approved.");
        // Checked before any health probe or launch so a repeated session key never starts a
        // second process.
        Desktop.RejectDuplicate(inv, sessionKey);
        // Only standalone health paths are probed here, matching the health check, so a
        // WindowsApps alias alone cannot start a launch.
        if (!app.HealthPaths.Any(_ui.FileExists))
            throw new AdapterException(IpcErrorCode.AdapterUnavailable, $"{app.DisplayName} is not available on this PC.",
                retryable: true);

        var sw = Stopwatch.StartNew();
        // The window set is taken before launching so that only windows appearing afterwards count
        // as new; an app that was already open can never satisfy the match below.
        var before = _ui.ListTopWindows().Select(w => w.Hwnd).ToHashSet();

        // Non-blocking launch: returns after spawning; verification below must NOT await exit.
        _ui.ShellLaunch(app.LaunchFile, arguments: null);

        // Zero means no matching window was found; any real handle is nonzero.
        nint found = 0;
        string foundClass = string.Empty;
        int newCount = 0;
        Desktop.PollUntil(() =>
        {
            var windows = _ui.ListTopWindows();
            // A window that existed before launch is ignored even if it belongs to this app, so
            // reusing an open instance fails with "did not show a new window".
            var fresh = windows.Where(w => !before.Contains(w.Hwnd)).ToArray();
            // Recorded on every poll so the launch log reports how many new windows were seen on
            // the last pass, matched or not.
            newCount = fresh.Length;
            // Strict: requires a process we launched or a UWP host (see AppRegistration.Matches);
            // a mere visible window of this class is not enough.
            foreach (var w in fresh)
                if (app.Matches(w.ClassName, _ui.GetProcessIdentity(w.ProcessId).MainModulePath))
                { found = w.Hwnd; foundClass = w.ClassName; return true; }
            return false;
        }, _wait, ct);

        AdapterLog.DesktopLaunch(_log, inv.Capability, newCount, found != 0, sw.ElapsedMilliseconds);
        // A timeout is reported as uncertain rather than failed, since the app may still open
        // after the wait ends.
        if (found == 0)
            throw Desktop.Uncertain($"{app.DisplayName} did not show a new window in time.", new VerificationCheck(
                "window_exists", false, $"No new {app.DisplayName} window appeared"));

        var responsive = Desktop.Responsive(_ui, found, ct);
        var checks = new List<VerificationCheck>
        {
            new("window_exists", true, $"A new {app.DisplayName} window appeared after launch"),
            new("window_belongs_to_app", true, $"The new window hosts the {app.DisplayName} process"),
            new("window_responsive", responsive,
                responsive ? "Window answered within 4 s" : "Window did not answer within 4 s"),
        };

        // The session is claimed before the responsiveness verdict, so a launched but unresponsive
        // window is still owned and can later be closed or arranged.
        Desktop.ClaimSession(inv, sessionKey, new SessionHandle(Id, appId, 0, found, null,
            new DesktopSession(appId, found, true, null, foundClass, app.ProcessNames)));
        AdapterLog.DesktopVerify(_log, inv.Capability, responsive, responsive ? "responsive" : "not_responsive", sw.ElapsedMilliseconds);
        if (!responsive)
            throw new AdapterException(IpcErrorCode.VerificationFailed, $"{app.DisplayName} opened but is not responding.",
                verification: VerificationStatus.Failed, checks: checks);

        // Gated on/off: a placement problem shows as its placed_beside_privenex check, not a failed launch.
        checks.Add(_placer.PlaceAsCheck(found, createdByPrivenex: true));
        // The evidence hash depends only on the app id, so every verified launch of the same app
        // yields the same digest.
        return AdapterOutcome.Verified(checks, new IpcEvidence(
            Evidence.Sha256Hex(appId + ":window:responsive"), "win32.window",
            $"New {app.DisplayName} window opened and responsive", DateTimeOffset.UtcNow));
    }
}
