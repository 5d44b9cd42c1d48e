using Privenex.Adapters.Windows;

namespace Privenex.Adapters.Windows.Tests;

public class DesktopRulesTests
{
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
        var target = WindowArranger.SnapTarget(new ScreenRect(0, 0, 1921, 1040), left);
        Assert.Equal(new ScreenRect(l, t, r, b), target);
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
        Assert.Null(BesideLayout.Compute(work, new ScreenRect(300, 0, 1700, 900), ScreenRect.FromSize(0, 0, 800, 600)));
    }

    [Theory]
    [InlineData("ApplicationFrameWindow", @"C:\Windows\System32\ApplicationFrameHost.exe", true)]
    [InlineData("Windows.UI.Core.CoreWindow", @"C:\Program Files\WindowsApps\Microsoft.WindowsCalculator\CalculatorApp.exe", true)]
    [InlineData("Notepad", @"C:\Windows\System32\ApplicationFrameHost.exe", false)]
    [InlineData("ApplicationFrameWindow", @"C:\Users\u\AppData\Local\Microsoft\WindowsApps\calc.exe", false)]
    [InlineData("CalcFrame", null, false)]
    public void App_matches_its_own_process_or_the_packaged_frame(string cls, string? module, bool matches) =>
        Assert.Equal(matches, AppWindowAdapter.DefaultApps().First().Matches(cls, module));

    [Theory]
    [InlineData("report.pdf", true)]
    [InlineData("Budget 2024.XLSX", true)]
    [InlineData("tool.exe", false)]
    [InlineData("..\\report.pdf", false)]
    [InlineData("con.txt", false)]
    [InlineData("notes.txt.", false)]
    public void Only_plain_document_names_open(string name, bool safe) =>
        Assert.Equal(safe, FileTargets.IsSafeOpenName(name));

    [Theory]
    [InlineData("a b/c", "a B", true)]
    [InlineData("a b", "a b", false)]
    [InlineData("a bc/d", "a b", false)]
    [InlineData("a b/../../etc", "a b", false)]
    public void Inside_means_strictly_below_the_root(string path, string root, bool inside)
    {
        var baseDir = Path.GetTempPath();
        Assert.Equal(inside, FileTargets.IsInside(Path.Combine(baseDir, path), Path.Combine(baseDir, root)));
    }
}
