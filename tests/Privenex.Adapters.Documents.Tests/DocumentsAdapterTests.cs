/*
 * Runs each documents capability through DocumentsAdapter against a temporary root holding
 * documents and downloads folders, which is deleted when the test ends. Run wraps a capability
 * name and JSON arguments in an AdapterInvocation with fresh ids and no sessions. Put, Pdf and
 * Workbook build the input files with PdfPig and SheetWriter. The tests then check the outcome's
 * status, shared content, local data and evidence, or the code on the AdapterException thrown.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using Privenex.Adapters.Documents;
using Privenex.Adapters.Windows;
using Privenex.Broker.Sdk;
using Privenex.Contracts;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace Privenex.Adapters.Documents.Tests;

public sealed class DocumentsAdapterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("docs-").FullName;
    private readonly DocumentsAdapter _adapter;

    public DocumentsAdapterTests()
    {
        Directory.CreateDirectory(Path.Combine(_root, "documents"));
        Directory.CreateDirectory(Path.Combine(_root, "downloads"));
        _adapter = new DocumentsAdapter(new Folders(_root), new FileSystemProbe());
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private sealed class Folders(string root) : IKnownFolders
    {
        /// <summary>
        /// Any folder key resolves to a subfolder of the root, so refusing a folder such as windows
        /// is up to the adapter, and there is never a secondary location.
        /// </summary>
        public string? Resolve(string key) => Path.Combine(root, key);
        public string? ResolveSecondary(string key) => null;
    }

    /// <summary>
    /// A session store that is always empty and accepts nothing, for capabilities that use no
    /// session.
    /// </summary>
    private sealed class NoSessions : ITaskSessions
    {
        public Guid TaskId => Guid.Empty;
        public bool TryGet(string sessionKey, [MaybeNullWhen(false)] out SessionHandle handle) { handle = null; return false; }
        public bool TryAdd(string sessionKey, SessionHandle handle) => false;
        public void Update(string sessionKey, SessionHandle handle) { }
        public bool Remove(string sessionKey) => false;
        public int Count => 0;
        public bool IsEmpty => true;
    }

    private Task<AdapterOutcome> Run(string capability, string json) =>
        _adapter.ExecuteAsync(new AdapterInvocation(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), capability,
            JsonNode.Parse(json)!.AsObject(), new NoSessions(), _root), CancellationToken.None);

    private void Put(string folder, string name, byte[] bytes) => File.WriteAllBytes(Path.Combine(_root, folder, name), bytes);

    private static byte[] Pdf()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        // Flow and 36 m3/h sit on the same baseline at y 680, and the expected excerpt puts them
        // on one line joined by " | ".
        page.AddText("Pump P-101 duty point", 12, new PdfPoint(50, 700), font);
        page.AddText("Flow", 12, new PdfPoint(50, 680), font);
        page.AddText("36 m3/h", 12, new PdfPoint(300, 680), font);
        // A scanned page: a picture and no text layer.
        builder.AddPage(PageSize.A4).AddPng(Png.Encode(2, 2, new byte[16]), new PdfRectangle(50, 50, 250, 250));
        return builder.Build();
    }

    /// <summary>
    /// The first row is the header, and the rest become the data rows of a sheet named Parts.
    /// </summary>
    private static byte[] Workbook(params string[][] rows) =>
        SheetWriter.Build(new OutputTable("", rows[0], rows.Skip(1).Select(r => (IReadOnlyList<string>)r).ToList(), []), "Parts");

    [Fact]
    public async Task Doc_read_shares_a_pdfs_page_text_and_marks_a_scanned_page_unreadable()
    {
        Put("downloads", "Pump.pdf", Pdf());

        // The request spells the name pump.PDF while the file was saved as Pump.pdf, and the local
        // row reports the saved name.
        var outcome = await Run("doc.read",
            """{"files":[{"folder":"downloads","fileName":"pump.PDF"}],"share":"excerpts"}""");

        Assert.Equal(VerificationStatus.Passed, outcome.Status);
        var doc = Assert.Single(outcome.SharedContent!.Documents!);
        // One document, ref D1, of two pages: page 1 gives the excerpt, and page 2, the picture
        // alone, is listed as unreadable.
        Assert.Equal(("D1", "pdf", "page", 2, false), (doc.Ref, doc.FileType, doc.UnitKind, doc.UnitCount, doc.Partial));
        Assert.Equal(new DocumentExcerpt("page 1", "Pump P-101 duty point\nFlow | 36 m3/h"), Assert.Single(doc.Excerpts));
        Assert.Equal(["page 2"], doc.Unreadable);
        Assert.Equal(["Pump.pdf", "pdf", "1 of 2 pages", "page 2"], Assert.Single(outcome.LocalData!.Rows!));
    }

    [Fact]
    public async Task Doc_compare_matches_workbook_rows_on_the_key_column()
    {
        Put("documents", "old.xlsx", Workbook(["Tag", "Flow"], ["P-101", "36"], ["P-102", "20"]));
        Put("downloads", "new.xlsx", Workbook(["Tag", "Flow"], ["P-100", "5"], ["P-101", "36"], ["P-102", "24"]));

        var outcome = await Run("doc.compare", """
            {"first":{"folder":"documents","fileName":"old.xlsx"},"second":{"folder":"downloads","fileName":"new.xlsx"},
             "keyColumn":"tag"}
            """);

        Assert.Equal(VerificationStatus.Passed, outcome.Status);
        Assert.Equal("1 added, 0 removed, 1 changed.", outcome.LocalData!.Notes![0]);
        // The key column is named in lower case yet matches Tag. Rows pair by key, so P-100 alone
        // is added, P-101 is unchanged, and P-102 changes Flow from 20 to 24. Its place, Parts row
        // 4, counts the header as row 1 of the new workbook.
        Assert.Contains(outcome.LocalData.Rows!, r => r.SequenceEqual(["changed", "Parts row 4", "P-102 · Flow", "20", "24"]));
    }

    [Fact]
    public async Task Sheet_write_saves_a_new_workbook_in_the_outputs_folder_and_reads_it_back()
    {
        var outcome = await Run("sheet.write", """
            {"fileName":"Pumps.xlsx","title":"Pump list","columns":["Tag","Flow"],"rows":[["P-101","36"],[],["","two\r\nlines"]]}
            """);

        Assert.Equal(VerificationStatus.Passed, outcome.Status);
        Assert.All(outcome.Checks, c => Assert.True(c.Passed));
        Assert.Equal(Path.Combine(_root, "documents", DocumentsAdapter.OutputFolderName, "Pumps.xlsx"), outcome.LocalData!.Path);
        // The blank row is kept, and the CRLF in the last cell hashes as a single LF, so the
        // content hash equals that of the table built here directly.
        Assert.Equal(new OutputTable("", ["Tag", "Flow"], [["P-101", "36"], [], ["", "two\nlines"]], []).Hash(), outcome.Evidence!.ContentHash);
    }

    [Theory]
    [InlineData("Notes.docx")]
    [InlineData("Notes.txt")]
    public async Task Doc_write_note_saves_the_note_and_reads_it_back(string fileName)
    {
        var outcome = await Run("doc.write_note", $$"""
            {"fileName":"{{fileName}}","title":"Site visit","sections":[{"title":"Actions","bullets":["Check seal","Two\r\nlines"]}]}
            """);

        Assert.Equal(VerificationStatus.Passed, outcome.Status);
        Assert.True(File.Exists(outcome.LocalData!.Path));
    }

    [Fact]
    public async Task Calc_engineering_returns_inputs_and_results()
    {
        var outcome = await Run("calc.engineering", """
            {"formula":"pump_hydraulic_power","inputs":[{"name":"flow","value":36,"unit":"m3/h"},
             {"name":"head","value":20,"unit":"m"},{"name":"efficiency","value":75,"unit":"%"}]}
            """);

        // 36 m3/h is 0.01 m3/s. 1000 kg/m3 × 9.80665 m/s² × 0.01 m3/s × 20 m is about 1961 W, or
        // 1.961 kW, and dividing by the 75% efficiency gives 2.615 kW.
        Assert.Equal("Result: Hydraulic power = 1.961 kW; Shaft power = 2.615 kW", outcome.Evidence!.Summary);
        Assert.Contains(outcome.LocalData!.Rows!, r => r.SequenceEqual(["result", "Shaft power", "2.615", "kW"]));
    }

    [Theory]
    [InlineData("doc.read", """{"files":[{"folder":"downloads","fileName":"missing.pdf"}]}""", IpcErrorCode.ActionFailed)]
    [InlineData("doc.read", """{"files":[{"folder":"windows","fileName":"a.pdf"}]}""", IpcErrorCode.ArgsInvalid)]
    [InlineData("doc.read", """{"files":[{"folder":"downloads","fileName":"bad.pdf"}]}""", IpcErrorCode.ActionFailed)]
    [InlineData("doc.read", """{"files":[{"folder":"downloads","fileName":"note.txt"}]}""", IpcErrorCode.ArgsInvalid)]
    [InlineData("sheet.write", """{"fileName":"a.csv","columns":["A"],"rows":[]}""", IpcErrorCode.ArgsInvalid)]
    [InlineData("calc.engineering", """{"formula":"convert","inputs":[{"name":"value","value":1,"unit":"bar"}],"toUnit":"m"}""", IpcErrorCode.ArgsInvalid)]
    [InlineData("window.close", "{}", IpcErrorCode.UnsupportedCapability)]
    public async Task Steps_that_cannot_be_done_are_refused_with_their_code(string capability, string json, IpcErrorCode code)
    {
        // Both files exist in every case, so the missing-file, unreadable-PDF and wrong-type cases
        // differ only in their arguments.
        Put("downloads", "bad.pdf", "not a pdf"u8.ToArray());
        Put("downloads", "note.txt", "text"u8.ToArray());

        var ex = await Assert.ThrowsAsync<AdapterException>(() => Run(capability, json));

        Assert.Equal(code, ex.Code);
    }
}
