namespace Privenex.Adapters.Windows;

/// <summary>
/// Where beside PRIVENEX an app window goes, and the work area it has to fit inside.
///
/// Everything here is plain rectangle arithmetic, so it can be tested without a screen:
/// which side of PRIVENEX has more room, whether either side has enough to be worth using,
/// and clamping the window to this monitor's work area.
///
/// All the coordinates are a monitor's *work area* - the desktop minus the taskbar - since
/// something placed underneath or hidden behind the taskbar is not visible.
/// </summary>
public static class BesideLayout
{
    /// <summary>Space kept between PRIVENEX's window and the one beside it, in pixels.</summary>
    public const int Gap = 8;

    /// <summary>
    /// These minimums apply to the free room beside PRIVENEX and to the work area, not to the window,
    /// which may still end up smaller.
    /// </summary>
    public const int MinWidth = 420;
    public const int MinHeight = 320;

    /// <summary>
    /// Where <paramref name="window" /> goes so it sits on its own screen and <see cref="Gap" />
    /// away from <paramref name="privenex" />, on the side that has more room - the right on a tie.
    ///
    /// The window keeps its own size where it fits. Its width gives only as far as the room
    /// beside PRIVENEX, and its height only as far as the work area's, so at least the top of it
    /// stays on screen. Where neither side has enough room this gives <c>null</c> rather than
    /// squeezing a window into unusable scraps.
    /// </summary>
    public static ScreenRect? Compute(ScreenRect work, ScreenRect privenex, ScreenRect window)
    {
        // Clamped into the work area first: if PRIVENEX is too wide for its own screen, the space
        // beside it is what is left on that screen rather than a negative amount of it.
        var privenexLeft = Math.Clamp(privenex.Left, work.Left, work.Right);
        var privenexRight = Math.Clamp(privenex.Right, work.Left, work.Right);

        // For example, with a work area from 0 to 1920 and PRIVENEX from 600 to 1400, the left has
        // 600-0-8=592 and the right has 1920-1400-8=512, so the left side wins.
        var roomLeft = Math.Max(0, privenexLeft - work.Left - Gap);
        var roomRight = Math.Max(0, work.Right - privenexRight - Gap);

        // The side with more room wins; the right on a tie.
        var useRight = roomRight >= roomLeft;
        var width = useRight ? roomRight : roomLeft;

        // The height test is against the whole work area, because the window's height is later cut
        // only to that.
        if (width < MinWidth || work.Height < MinHeight)
        {
            return null;
        }

        // Kept at its own size where it fits: the width gives only as far as the room beside
        // PRIVENEX, the height only as far as the work area's, so the top part still ends up visible.
        var height = Math.Min(window.Height, work.Height);
        var windowWidth = Math.Min(window.Width, width);

        // On the left, the window's right edge sits Gap before PRIVENEX. In the example above, an
        // 800-wide window is cut to 592 and placed at 600-8-592=0.
        var left = useRight ? privenexRight + Gap : privenexLeft - Gap - windowWidth;
        // Clamped into the work area, where PRIVENEX's own top edge would otherwise put the window
        // off the bottom of the screen.
        var top = Math.Clamp(privenex.Top, work.Top, work.Bottom - height);

        return ScreenRect.FromSize(left, top, windowWidth, height);
    }
}
