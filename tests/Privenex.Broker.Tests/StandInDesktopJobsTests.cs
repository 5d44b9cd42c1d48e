/*
 * Runs each Windows adapter capability end to end through the broker's dispatcher against the
 * fixture's desktop, and checks the outcome, the verification checks and the evidence or local
 * data each job returns. The constructor seeds a Documents tree under the fixture root with
 * Projects/Taxes and Projects/notes.txt, which the folder, file and Excel tests read or write. Run
 * sends one request under this instance's task id, and Verified and Refused add the success or
 * refusal assertions. A test that opens a session and then acts on it must reuse the same
 * sessionKey within that test.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Privenex.Contracts;

namespace Privenex.Broker.Tests;

/// <summary>Each Windows adapter job, through the dispatcher, on the stand-in desktop (the mock wiring).</summary>
public class StandInDesktopJobsTests : IClassFixture<BrokerFixture>
{
    private readonly BrokerFixture _f;
    private readonly BrokerApp _app;
    /// <summary>
    /// xUnit builds a new instance for each test case, so each test gets its own task id and every
    /// request inside one test shares it.
    /// </summary>
    private readonly Guid _task = Guid.NewGuid();
    private readonly string _documents;

    public StandInDesktopJobsTests(BrokerFixture f)
    {
        _f = f;
        // This runs before every test. Creating a directory that exists does nothing and
        // WriteAllText overwrites notes.txt, so each test sees the same seeded content.
        _documents = Path.Combine(f.Root, "desktop", "Documents");
        Directory.CreateDirectory(Path.Combine(_documents, "Projects", "Taxes"));
        File.WriteAllText(Path.Combine(_documents, "Projects", "notes.txt"), "notes");
        _app = f.App();
    }

    private Task<IpcResponse> Run(string capability, string args) =>
        _app.Dispatcher.ExecuteAsync(_f.Message(capability, args, task: _task).Request, CancellationToken.None);

    private async Task<IpcResponse> Verified(string capability, string args)
    {
        var response = await Run(capability, args);
        // Success alone does not pass: the adapter's own verification must pass and every check
        // must pass, with the check's name as the failure message so the broken one is named.
        Assert.Equal(IpcOutcome.Succeeded, response.Outcome);
        Assert.Equal(VerificationStatus.Passed, response.Verification.Status);
        Assert.All(response.Verification.Checks, c => Assert.True(c.Passed, c.Name));
        return response;
    }

    private async Task Refused(string capability, string args, IpcErrorCode code)
    {
        var response = await Run(capability, args);
        // Error! assumes any response that did not succeed carries an error, and only its code is
        // compared.
        Assert.NotEqual(IpcOutcome.Succeeded, response.Outcome);
        Assert.Equal(code, response.Error!.Code);
    }

    // ---- windows.apps ----

    [Theory]
    [InlineData("calculator", "New Calculator window opened and responsive")]
    [InlineData("paint", "New Paint window opened and responsive")]
    public async Task App_launch_opens_a_new_window_of_the_app(string appId, string summary)
    {
        // With $$ the raw string interpolates only {{appId}}, so the single JSON braces stay
        // literal.
        var response = await Verified("app.launch.approved", $$"""{"appId":"{{appId}}","sessionKey":"app"}""");
        Assert.Equal(summary, response.Evidence!.Summary);
    }

    /// <summary>
    /// The expected results follow normal precedence (2+3*4 is 2+12 = 14) and read 10% as ten
    /// percent of the left operand (50+10% is 50+5 = 55). Division by zero must be refused as
    /// invalid arguments rather than shown.
    /// </summary>
    [Theory]
    [InlineData("2+3*4", "Calculator result: 14")]
    [InlineData("50+10%", "Calculator result: 55")]
    [InlineData("10/0", null)]
    public async Task Calculator_enter_shows_the_result_or_refuses(string expression, string? summary)
    {
        // The calculator must already be open under sessionKey calc, because calculator.enter
        // names only the session and not the app.
        await Verified("app.launch.approved", """{"appId":"calculator","sessionKey":"calc"}""");
        var args = $$"""{"sessionKey":"calc","expression":"{{expression}}"}""";
        if (summary is null)
        {
            await Refused("calculator.enter", args, IpcErrorCode.ArgsInvalid);
            return;
        }
        Assert.Equal(summary, (await Verified("calculator.enter", args)).Evidence!.Summary);
    }

    // ---- windows.edge ----

    [Theory]
    [InlineData("https://www.example.com/news?id=1", true)]
    [InlineData("http://example.com/", false)]
    public async Task Browser_opens_only_public_https_addresses(string url, bool opens)
    {
        var args = $$"""{"url":"{{url}}","sessionKey":"web"}""";
        // Only an https address may open. The http case is refused with ArgsInvalid.
        if (opens) Assert.Equal("uia.addressbar", (await Verified("browser.open.url", args)).Evidence!.Source);
        else await Refused("browser.open.url", args, IpcErrorCode.ArgsInvalid);
    }

    // ---- windows.explorer ----

    [Fact]
    public async Task Folder_open_shows_the_folder_in_a_new_window() =>
        await Verified("folder.open", """{"folder":"documents","subpath":"projects","sessionKey":"docs"}""");

    /// <summary>
    /// The entries are compared in order as type:name, so Projects must yield exactly the seeded
    /// Taxes folder and then notes.txt. The report.xlsx that the Excel test saves goes one level
    /// up, in Documents, and never appears in this listing.
    /// </summary>
    [Theory]
    [InlineData("Projects", "folder:Taxes,file:notes.txt")]
    [InlineData("Holidays", null)]
    public async Task Folder_list_lists_a_subfolder_or_refuses_a_missing_one(string subpath, string? entries)
    {
        var args = $$"""{"folder":"documents","subpath":"{{subpath}}"}""";
        if (entries is null)
        {
            await Refused("folder.list", args, IpcErrorCode.ArgsInvalid);
            return;
        }
        var listing = (await Verified("folder.list", args)).LocalData!;
        Assert.Equal(entries, string.Join(',', listing.Entries!.Select(e => e.Type + ":" + e.Name)));
    }

    // ---- windows.files ----

    [Fact]
    public async Task File_open_claims_the_window_that_shows_the_file()
    {
        // The request spells the file NOTES.txt while the seeded file is notes.txt, so the lookup
        // is expected to match regardless of case.
        var response = await Verified("file.open", """{"folder":"documents","subpath":"Projects","fileName":"NOTES.txt","sessionKey":"note"}""");
        Assert.Equal("A window shows the requested file", response.Evidence!.Summary);
    }

    // ---- windows.screen ----

    [Theory]
    [InlineData(false, 1920, 1080)]
    [InlineData(true, 320, 500)]
    public async Task Screen_capture_saves_a_png_of_the_screen_or_a_session_window(bool ofWindow, int width, int height)
    {
        // Capturing a session window needs that window opened first under the same key. The empty
        // object asks for the whole screen instead.
        if (ofWindow) await Verified("app.launch.approved", """{"appId":"calculator","sessionKey":"calc"}""");
        var shot = (await Verified("screen.capture", ofWindow ? """{"sessionKey":"calc"}""" : "{}")).LocalData!;
        Assert.Equal("screenshot", shot.Kind);
        // PngSize reads the width and height back from the saved file's bytes, so the check holds
        // on the image written to disk.
        Assert.Equal((width, height), Privenex.Adapters.Windows.ScreenCaptureAdapter.PngSize(File.ReadAllBytes(shot.Path!)));
    }

    // ---- window.arrange and window.close, on a session of each adapter that declares them ----

    [Theory]
    [InlineData("app.launch.approved", """{"appId":"paint","sessionKey":"w"}""")]
    [InlineData("browser.open.url", """{"url":"https://example.com/","sessionKey":"w"}""")]
    [InlineData("folder.open", """{"folder":"documents","sessionKey":"w"}""")]
    [InlineData("file.open", """{"folder":"documents","subpath":"Projects","fileName":"notes.txt","sessionKey":"w"}""")]
    public async Task Opened_window_can_be_arranged_then_closed_once(string opener, string args)
    {
        // Each opener creates a window under sessionKey w, and all four arrange actions then run
        // on it in turn. After the close, a second close on the same key is refused with
        // OwnershipMismatch instead of succeeding twice.
        await Verified(opener, args);
        foreach (var action in new[] { "maximize", "minimize", "restore", "snap_left" })
            await Verified("window.arrange", $$"""{"sessionKey":"w","action":"{{action}}"}""");
        await Verified("window.close", """{"sessionKey":"w"}""");
        await Refused("window.close", """{"sessionKey":"w"}""", IpcErrorCode.OwnershipMismatch);
    }

    // ---- office.excel, on InMemoryExcel ----

    [Fact]
    public async Task Excel_jobs_run_on_a_new_workbook_and_save_it()
    {
        await Verified("excel.new_workbook", """{"sessionKey":"book"}""");
        // A3 holds a formula over A1 and A2, so reading the range back shows its computed value
        // 2*3 = 6 beside the formula text.
        await Verified("excel.write_cells", """{"cells":[{"ref":"A1","value":2},{"ref":"A2","value":3},{"ref":"A3","formula":"=A1*A2"}]}""");
        var table = (await Verified("excel.read_range", """{"range":"A1:A3"}""")).LocalData!;
        // Rows[2] is A3, the third row of A1:A3, and its cell at index 1 carries the value and the
        // formula as one string.
        Assert.Equal("6 (=A1*A2)", table.Rows![2][1]);
        await Verified("excel.format", """{"range":"A1:A3","bold":true,"numberFormat":"number_2dp"}""");
        var saved = (await Verified("excel.save_as", """{"folder":"documents","fileName":"report.xlsx"}""")).LocalData!;
        // The saved file is opened with the Open XML SDK, apart from the adapter. This shows the
        // workbook on disk keeps the raw value 2 despite the number_2dp format, and stores the
        // formula without its leading '=' together with the cached result 6.
        using var file = SpreadsheetDocument.Open(saved.Path!, false);
        var cells = file.WorkbookPart!.WorksheetParts.Single().Worksheet!.Descendants<Cell>().ToDictionary(c => c.CellReference!.Value!);
        Assert.Equal("2", cells["A1"].CellValue!.Text);
        Assert.Equal(("A1*A2", "6"), (cells["A3"].CellFormula!.Text, cells["A3"].CellValue!.Text));
    }
}
