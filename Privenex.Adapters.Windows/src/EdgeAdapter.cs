/*
 * Opens a web address in a new Microsoft Edge window, confirms it by reading that window's address
 * bar, and closes or arranges the window afterwards. ExecuteAsync sends each capability to a
 * thread-pool task. Open validates the URL and calls Desktop.RejectDuplicate on the session key.
 * It then records the existing top-level windows, launches Edge and polls for a new Edge window
 * whose address bar shows the same site. Only after that check passes does it call
 * Desktop.ClaimSession, whose handle lets window.close and window.arrange act on that window
 * through Desktop. Dependencies that aren't injected default to Win32DesktopUi, Win32PlacementUi
 * and WindowPlacer.Off.
 */
using Privenex.Broker.Sdk;
using Privenex.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Diagnostics;
using System.IO;

namespace Privenex.Adapters.Windows;

public sealed class EdgeAdapter : IAdapter
{
    public const string AdapterId = "windows.edge";
    /// <summary>
    /// A new top-level window counts as Edge's only if it has this class. The class name is also
    /// stored in the claimed DesktopSession.
    /// </summary>
    private const string EdgeWindowClass = "Chrome_WidgetWin_1";

    private readonly IDesktopUi _ui;
    private readonly IArrangeUi _arrange;
    private readonly WindowPlacer _placer;
    private readonly TimeSpan _wait;
    private readonly ILogger _log;

    public IReadOnlyCollection<string> Capabilities { get; } = ["browser.open.url", "window.close",
        "window.arrange"];

    /// <summary>
    /// Empty, so this adapter offers no app ids to launch.
    /// </summary>
    public IReadOnlyCollection<string> LaunchableAppIds { get; } = [];

    public EdgeAdapter(IDesktopUi? ui = null, TimeSpan? wait = null, ILogger? logger = null,
        WindowPlacer? placer = null, IArrangeUi? arrange = null)
    {
        _arrange = arrange ?? new Win32PlacementUi();
        _placer = placer ?? WindowPlacer.Off;
        _ui = ui ?? new Win32DesktopUi();
        // Open polls for the new window and its address for up to this long, ten seconds unless
        // injected.
        _wait = wait ?? TimeSpan.FromSeconds(10);
        _log = logger ?? NullLogger.Instance;
    }

    public string Id => AdapterId;
    /// <summary>The adapter version.</summary>
    public string Version => "0.1.0";

    // A window with more than one tab is left alone.
    private string? RefuseEdgeClose(DesktopSession session, nint hwnd)
    {
        // Returning a message refuses the close, and null lets it go ahead, so a tab count of 1 or
        // less allows it.
        int tabs = _ui.CountBrowserTabs(hwnd);
        return tabs > 1
            ? "That browser window now has other tabs open, so I left it for you to close."
            : null;
    }

    /// <summary>The install locations checked for desktop Microsoft Edge.</summary>
    public static IReadOnlyList<string> EdgePaths => [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "Edge", "Application", "msedge.exe"),
    ];

    /// <summary>
    /// Healthy when msedge.exe exists at either install path. Nothing is launched.
    /// </summary>
    public Task<bool> CheckHealthAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(EdgePaths.Any(_ui.FileExists));

    /// <summary>
    /// Blocking UI work runs on the thread pool. An unknown capability throws from this call itself
    /// rather than returning a faulted task, because the method is not async.
    /// </summary>
    public Task<AdapterOutcome> ExecuteAsync(AdapterInvocation invocation, CancellationToken cancellationToken = default) =>
        invocation.Capability switch
        {
            "browser.open.url" => Task.Run(() => Open(invocation, cancellationToken), cancellationToken),
            "window.close" => Task.Run(() => Desktop.CloseOwnWindow(
                _ui, invocation, _log, RefuseEdgeClose, cancellationToken), cancellationToken),
            "window.arrange" => Task.Run(() => Desktop.ArrangeOwnWindow(
                _ui, _arrange, invocation, _log, cancellationToken), cancellationToken),
            _ => throw new AdapterException(IpcErrorCode.UnsupportedCapability, "This step is not supported for the browser.")
        };

    private AdapterOutcome Open(AdapterInvocation inv, CancellationToken ct)
    {
        string sessionKey = inv.RequireString("sessionKey");
        // The URL is checked before anything else happens, so an invalid address never reaches the
        // duplicate check or a launch.
        if (!UrlPolicy.TryValidate(inv.RequireString("url"), out Uri? url))
        {
            throw new AdapterException(IpcErrorCode.ArgsInvalid, "That web address isn't one I can open.");
        }

        Desktop.RejectDuplicate(inv, sessionKey);

        // The x86 Program Files location is tried first, then Program Files.
        string edge = EdgePaths.FirstOrDefault(_ui.FileExists)
            ?? throw new AdapterException(IpcErrorCode.AdapterUnavailable, "Microsoft Edge is not available on this PC.", true);

        // IdnHost gives the ASCII form of an internationalised host. Lowercasing it lets it be
        // compared with the address-bar host and hashed consistently.
        string host = url!.IdnHost.ToLowerInvariant();
        var stopwatch = Stopwatch.StartNew();
        // Any window that already existed is never taken as the new one, even if Edge shows the
        // URL there.
        HashSet<nint> before = _ui.ListTopWindows().Select(w => w.Hwnd).ToHashSet();
        // --new-window so that we own the window we then read the address bar on.
        _ui.ShellLaunch(edge, "--new-window " + PackagedAppPaths.QuoteArgument(url!.AbsoluteUri));

        nint window = 0;
        int newCount = 0;
        bool sawOtherHost = false;
        // Polls every 300 ms for up to _wait. Within a poll, window ends as the last fresh
        // candidate examined. It keeps that value across later polls, so a non-zero window means
        // some new Edge window appeared even if no address matched.
        bool hostMatches = Desktop.PollUntil(() =>
        {
            var fresh = _ui.ListTopWindows()
                .Where(w => !before.Contains(w.Hwnd) && w.ClassName == EdgeWindowClass &&
                    _ui.ProcessNamesInWindow(w.Hwnd).Contains("msedge"))
                .ToList();
            // Only the last poll's count survives, and that is what gets logged.
            newCount = fresh.Count;
            foreach (TopWindow candidate in fresh)
            {
                window = candidate.Hwnd;
                // Read only the address bar -- the page may redirect after load, and the requested host
                // anywhere else proves nothing about what the user is looking at.
                string? shown = UrlPolicy.HostFromAddressBar(_ui.ReadBrowserAddress(candidate.Hwnd));
                if (UrlPolicy.SameSite(shown, host))
                {
                    return true;
                }

                // A readable address for another site marks a mismatch. An unreadable one leaves
                // the flag false, which picks host_unreadable and the matching message below.
                sawOtherHost |= shown is not null;
            }

            return false;
        }, _wait, ct, TimeSpan.FromMilliseconds(300));
        AdapterLog.DesktopLaunch(_log, inv.Capability, newCount, window != 0, stopwatch.ElapsedMilliseconds);

        // Zero means no poll ever found a fresh Edge-class window owning an msedge process.
        if (window == 0)
        {
            throw Desktop.Uncertain("Microsoft Edge did not open a new window in time.",
                [new VerificationCheck("window_exists", false, "No new Microsoft Edge window appeared")]);
        }

        if (!hostMatches)
        {
            AdapterLog.DesktopVerify(_log, inv.Capability, false, sawOtherHost ? "host_mismatch" : "host_unreadable", stopwatch.ElapsedMilliseconds);
            throw Desktop.Uncertain("The page opened, but I couldn't confirm it is the requested site.",
                [new VerificationCheck("window_exists", true, "A new Microsoft Edge window appeared"),
                 new VerificationCheck("address_host_matches", false,
                    sawOtherHost ? "The address bar shows a different site" : "The address bar could not be read in time")]);
        }

        var checks = new List<VerificationCheck>
        {
            new("window_exists", true, "A new Microsoft Edge window appeared"),
            new("address_host_matches", true, "The address bar shows the requested site"),
        };

        string digest = Evidence.Sha256Hex(host);
        // The session is claimed only after the host check passes and is marked as a new top-level
        // window with Edge's class and process name. Later close and arrange calls look for that
        // window by this handle.
        Desktop.ClaimSession(inv, sessionKey, new SessionHandle(
            Id, "edge", 0, window, null,
            new DesktopSession("browser", window, true, digest, EdgeWindowClass, ["msedge"])));
        AdapterLog.DesktopVerify(_log, inv.Capability, true, "host_match", stopwatch.ElapsedMilliseconds);
        // Placement runs after the session is claimed, and its result is appended as one more
        // check.
        checks.Add(_placer.PlaceAsCheck(window, createdByPrivenex: true));
        return AdapterOutcome.Verified(checks, new IpcEvidence(digest,
            "uia.addressbar", "Edge shows the requested site", DateTimeOffset.UtcNow));
    }
}
