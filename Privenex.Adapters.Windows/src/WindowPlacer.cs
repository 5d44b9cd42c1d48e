using Privenex.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Privenex.Adapters.Windows;

/// <summary>
/// Puts the window PRIVENEX launched its app in beside the PRIVENEX window, on whichever side has
/// more room there, both kept on screen.
///
/// It only ever acts on a window PRIVENEX launched itself. PRIVENEX does not grab whatever else
/// happens to be open.
/// </summary>
public sealed class WindowPlacer
{
    private readonly IPlacementUi _ui;
    private readonly ILogger _log;

    /// <param name="ui">All window work. Tests pass a fake.</param>
    /// <param name="enabled">When false, <see cref="Place" /> does nothing.</param>
    /// <param name="logger">Records what each written window ended up doing: moved, or why not.</param>
    public WindowPlacer(IPlacementUi ui, bool enabled, ILogger? logger = null)
    {
        _ui = ui;
        Enabled = enabled;
        _log = logger ?? NullLogger.Instance;
    }

    /// <summary>A placer that takes no window and does nothing - for the adapter given no placement.</summary>
    public static WindowPlacer Off { get; } =
        new(new NoPlacementUi(), enabled: false);

    /// <summary>Whether this placer is switched on at all.</summary>
    public bool Enabled { get; }

    /// <summary>How many windows it has actually moved so far.</summary>
    public int PlacedCount { get; private set; }

    /// <summary>
    /// Place the window this started, beside PRIVENEX on the side with more room. Does nothing
    /// at all - including finding PRIVENEX - for a window that came up already open, since that
    /// is the user's window and not PRIVENEX's to move.
    /// </summary>
    public PlacementResult Place(nint hwnd, bool createdByPrivenex)
    {
        // Every call is logged, including Off and NotOurWindow, so the log shows one line per
        // window handed in, not just the moves.
        var result = PlaceCore(hwnd, createdByPrivenex);
        if (result == PlacementResult.Placed)
        {
            // Only an actual move counts, so PlacedCount stays below the number of calls whenever
            // anything was skipped or failed.
            PlacedCount++;
        }
        AdapterLog.Placement(_log, result == PlacementResult.Placed, result.ToString(), PlacedCount);
        return result;
    }

    /// <summary>
    /// Show where <see cref="Place" /> left the window as an acceptance check.
    /// </summary>
    ///
    /// <returns>
    /// A <c>placed_beside_privenex</c> check that passes for <see cref="PlacementResult.Placed" />
    /// and <see cref="PlacementResult.Off" />, and otherwise fails, with an explanation.
    /// </returns>
    public VerificationCheck PlaceAsCheck(nint hwnd, bool createdByPrivenex)
    {
        var result = Place(hwnd, createdByPrivenex);
        // Off passes because switched-off placement is a setting, not a failure; every other
        // result fails the check.
        var passed = result is PlacementResult.Placed or PlacementResult.Off;

        var detail = result switch
        {
            PlacementResult.Placed => "Moved beside the PRIVENEX window",
            PlacementResult.Off => "Placement is turned off",
            PlacementResult.NotOurWindow => "Not moved: the window was already open before PRIVENEX",
            PlacementResult.PrivenexNotFound => "Not moved: the PRIVENEX window was not found",
            PlacementResult.PrivenexMinimized => "Not moved: the PRIVENEX window is minimised",
            PlacementResult.NoRoom => "Not moved: no free space beside the PRIVENEX window",
            _ => "Not moved",
        };
        return new VerificationCheck("placed_beside_privenex", passed, detail);
    }

    private PlacementResult PlaceCore(nint hwnd, bool createdByPrivenex)
    {
        // Enabled is tested before anything else, so a disabled placer reports Off even for a
        // window the user opened.
        if (!Enabled)
        {
            return PlacementResult.Off;
        }
        // This comes before FindPrivenexWindow, so a window that was already open costs no window
        // lookup at all.
        if (!createdByPrivenex)
        {
            return PlacementResult.NotOurWindow;
        }

        var privenex = _ui.FindPrivenexWindow();
        // A zero handle means no PRIVENEX window was found.
        if (privenex == 0)
        {
            return PlacementResult.PrivenexNotFound;
        }
        if (_ui.IsMinimized(privenex))
        {
            return PlacementResult.PrivenexMinimized;
        }
        // The window is restored before its rectangle is read, so the layout works from its
        // restored size rather than the full screen. If a later step returns early, the window
        // stays restored.
        if (_ui.IsMaximized(hwnd))
        {
            _ui.Restore(hwnd);
        }

        var work = _ui.WorkAreaOf(privenex);
        var privenexRect = _ui.GetWindowRect(privenex);
        var rect = _ui.GetWindowRect(hwnd);
        // Any rectangle that could not be read ends as Failed, not NoRoom, since nothing was
        // measured.
        if (work is null || privenexRect is null || rect is null)
        {
            return PlacementResult.Failed;
        }

        var spot = BesideLayout.Compute(work.Value, privenexRect.Value, rect.Value);
        if (spot is null)
        {
            return PlacementResult.NoRoom;
        }
        return _ui.Move(hwnd, spot.Value) ? PlacementResult.Placed : PlacementResult.Failed;
    }

    /// <summary>
    /// Backs Off. Since Off is disabled, PlaceCore returns before any of these members is called;
    /// they only give harmless answers.
    /// </summary>
    private sealed class NoPlacementUi : IPlacementUi
    {
        public nint FindPrivenexWindow()
        {
            return 0;
        }

        public ScreenRect? GetWindowRect(nint hwnd)
        {
            return null;
        }

        public ScreenRect? WorkAreaOf(nint hwnd)
        {
            return null;
        }

        public bool IsMinimized(nint hwnd)
        {
            return false;
        }

        public bool IsMaximized(nint hwnd)
        {
            return false;
        }

        public void Restore(nint hwnd)
        {
        }

        public bool Move(nint hwnd, ScreenRect rect)
        {
            return false;
        }
    }
}
