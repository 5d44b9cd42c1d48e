/*
 * Exercises the desktop rules used before touching windows or the browser: which URLs may be
 * opened, whether the address bar shows the requested site, where snapped halves land, and where a
 * window may sit beside PRIVENEX.
 */
using Privenex.Adapters.Windows;

namespace Privenex.Adapters.Windows.Tests;

public class DesktopRulesTests
{
    /// <summary>
    /// Only a lower-case https scheme on a public name passes. IP literals, localhost, credentials,
    /// spaces and quotes are refused.
    /// </summary>
    [Theory]
    [InlineData("https://www.example.com/a?b=1", true)]
    [InlineData("http://example.com", false)]
    [InlineData("HTTPS://example.com", false)]
    [InlineData("https://192.168.1.1/", false)]
    [InlineData("https://localhost/", false)]
    [InlineData("https://user:pw@example.com/", false)]
    [InlineData("https://example.com/a b", false)]
    [InlineData("https://example.com/\"&calc", false)]
    public void Url_policy_allows_only_public_https(string url, bool allowed) =>
        Assert.Equal(allowed, UrlPolicy.TryValidate(url, out _));

    [Theory]
    [InlineData("www.example.com/page", "example.com", true)]
    [InlineData("https://example.com", "www.example.com", true)]
    [InlineData("example.org", "example.com", false)]
    [InlineData("search words", "example.com", false)]
    public void Address_bar_host_is_the_requested_site(string shown, string requested, bool same) =>
        Assert.Equal(same, UrlPolicy.SameSite(UrlPolicy.HostFromAddressBar(shown), requested));

    [Theory]
    [InlineData(true, 0, 0, 960, 1040)]
    [InlineData(false, 960, 0, 1921, 1040)]
    public void Snap_halves_meet_without_a_gap(bool left, int l, int t, int r, int b)
    {
        // The 1921 px width is odd, so the left half ends at 960 and the right half starts there,
        // sharing the edge.
        var target = WindowArranger.SnapTarget(new ScreenRect(0, 0, 1921, 1040), left);
        Assert.Equal(new ScreenRect(l, t, r, b), target);
        // Being 2 px off on an edge still counts as snapped, while 3 px does not.
        Assert.True(WindowArranger.Near(target, new ScreenRect(l + 2, t - 2, r, b)));
        Assert.False(WindowArranger.Near(target, new ScreenRect(l + 3, t, r, b)));
    }

    [Fact]
    public void Beside_layout_takes_the_roomier_side_or_none()
    {
        var work = new ScreenRect(0, 0, 1920, 1040);
        // Left has 592 px, right 512: the window is cut to 592 and ends 8 px before PRIVENEX.
        Assert.Equal(new ScreenRect(0, 100, 592, 700),
            BesideLayout.Compute(work, new ScreenRect(600, 100, 1400, 900), ScreenRect.FromSize(0, 0, 800, 600)));
        // Here PRIVENEX spans 300 to 1700, leaving 292 px on the left and 212 px on the right
        // after the 8 px gap, and no layout is returned.
        Assert.Null(BesideLayout.Compute(work, new ScreenRect(300, 0, 1700, 900), ScreenRect.FromSize(0, 0, 800, 600)));
    }
}
