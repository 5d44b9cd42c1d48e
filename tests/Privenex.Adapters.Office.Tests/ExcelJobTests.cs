/*
 * Runs each Excel capability through ExcelAdapter on an InMemoryExcel, with a temporary documents
 * folder and one session store per test. Run builds a new adapter for every call but hands it the
 * same Excel, folders and sessions, so a workbook or session made by one call is there for the
 * next. Successful jobs pass AllPassed and are then checked against the in-memory sheets. Refusals
 * must carry their code and leave cells, formats and the folder untouched, and a bad read-back
 * must surface as a verification failure needing repair.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using Privenex.Adapters.Windows;
using Privenex.Adapters.Windows.Excel;
using Privenex.Broker.Sdk;
using Privenex.Contracts;

namespace Privenex.Adapters.Office.Tests;

/// <summary>Each Excel job through ExcelAdapter on InMemoryExcel.</summary>
public sealed class ExcelJobTests : IDisposable
{
    private readonly InMemoryExcel _excel = new();
    private readonly Sessions _sessions = new();
    private readonly string _documents = Directory.CreateTempSubdirectory("excel-tests-").FullName;

    public void Dispose() => Directory.Delete(_documents, recursive: true);

    private Task<AdapterOutcome> Run(string capability, string args) =>
        new ExcelAdapter(_excel, new Folders(_documents), new FileSystemProbe()).ExecuteAsync(
            new AdapterInvocation(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), capability,
                JsonNode.Parse(args)!.AsObject(), _sessions, _documents), CancellationToken.None);

    private static void AllPassed(AdapterOutcome outcome)
    {
        Assert.Equal(VerificationStatus.Passed, outcome.Status);
        // The check's name is the failure message, so a failing assert says which check broke.
        Assert.All(outcome.Checks, c => Assert.True(c.Passed, c.Name));
    }

    [Fact]
    public async Task Write_cells_writes_and_reads_back_numbers_text_and_formulas()
    {
        // The arguments name the workbook loosely as the budget spreadsheet, and the only open
        // book, Budget 2024.xlsx, receives the cells.
        var sheet = _excel.AddBook("Budget 2024.xlsx").Sheets[0];
        var outcome = await Run("excel.write_cells", """
            {"workbook": "the budget spreadsheet", "share": "excerpts", "cells": [
              {"ref": "A1", "value": 2}, {"ref": "A2", "value": 3.5},
              {"ref": "A3", "formula": "=SUM(A1:A2)"}, {"ref": "B1", "value": "007"}]}
            """);

        AllPassed(outcome);
        Assert.Equal("Wrote 4 cells (1 formula); A3 = 5.5", outcome.Evidence!.Summary);
        // CellAddress takes the column first, so (2, 1) is B1, and 007 must stay text with its
        // leading zeros.
        Assert.Equal(ExcelValue.Of("007"), sheet.Cells[new CellAddress(2, 1)].Value);
        // Local row index 2 is A3, which holds its address, the computed 5.5 from 2 + 3.5, and its
        // formula.
        Assert.Equal(["A3", "5.5", "=SUM(A1:A2)"], outcome.LocalData!.Rows![2]);
    }

    [Fact]
    public async Task Read_range_returns_the_grid_and_shares_excerpts()
    {
        var sheet = _excel.AddBook("Sales.xlsx", "Q1", "Q2").Sheets[1];
        sheet.Cells[new CellAddress(1, 1)] = (ExcelValue.Of(4), null);
        sheet.Cells[new CellAddress(1, 2)] = (ExcelValue.Empty, "=A1*2");

        // The book and sheet are named in lower case, and the reversed range B2:A1 is read as
        // A1:B2.
        var outcome = await Run("excel.read_range", """{"workbook": "sales", "sheet": "q2", "range": "B2:A1", "share": "excerpts"}""");

        AllPassed(outcome);
        Assert.Equal(["Row", "A", "B"], outcome.LocalData!.Columns);
        // The second grid row is sheet row 2: A2's computed value with its formula, 8 (=A1*2),
        // then an empty B2.
        Assert.Equal(["2", "8 (=A1*2)", ""], outcome.LocalData.Rows![1]);
        var document = Assert.Single(outcome.SharedContent!.Documents!);
        Assert.Equal(2, document.UnitCount);
        Assert.Equal("A1: 4\nA2: =A1*2 -> 8", Assert.Single(document.Excerpts).Text);
    }

    [Fact]
    public async Task Format_applies_bold_number_format_and_autofit_and_leaves_values()
    {
        var sheet = _excel.AddBook("Report.xlsx").Sheets[0];
        sheet.Cells[new CellAddress(1, 1)] = (ExcelValue.Of(0.25), null);

        var outcome = await Run("excel.format", """{"range": "A1:B2", "bold": true, "numberFormat": "percent", "autofit": true}""");

        AllPassed(outcome);
        Assert.Equal("Formatted A1:B2 (bold, 0%, autofit)", outcome.Evidence!.Summary);
        // The 2 by 2 range gives four bold cells, every format written is 0% for percent, and
        // columns 1 and 2 are autofitted.
        Assert.Equal(4, sheet.Bold.Count);
        Assert.All(sheet.Formats.Values, f => Assert.Equal("0%", f));
        Assert.Equal([1, 2], sheet.AutoFitted.Order());
    }

    [Fact]
    public async Task New_workbook_binds_a_session_that_later_steps_use()
    {
        _excel.AddBook("Mine.xlsx");

        AllPassed(await Run("excel.new_workbook", """{"sessionKey": "wb"}"""));
        Assert.True(_sessions.TryGet("wb", out var handle));
        // The new workbook, Book1, is bound to the key wb, and its name is kept as the handle's
        // state.
        Assert.Equal(("office.excel", "excel", "Book1"), (handle.AdapterId, handle.AppId, handle.State as string));

        // Mine.xlsx is made active before the write, yet the session key sends the cell to Book1
        // and Mine.xlsx stays empty.
        _excel.Active = "Mine.xlsx";
        AllPassed(await Run("excel.write_cells", """{"sessionKey": "wb", "cells": [{"ref": "C3", "value": "x"}]}"""));
        Assert.True(_excel.Find("Book1")!.Sheets[0].Cells.ContainsKey(new CellAddress(3, 3)));
        Assert.Empty(_excel.Find("Mine.xlsx")!.Sheets[0].Cells);
    }

    [Fact]
    public async Task Save_as_saves_a_new_numbered_file_and_never_overwrites()
    {
        var book = _excel.AddBook("Report");
        var outputs = Directory.CreateDirectory(Path.Combine(_documents, ExcelEngine.OutputFolderName)).FullName;
        File.WriteAllText(Path.Combine(outputs, "Report.xlsx"), "theirs");

        var outcome = await Run("excel.save_as", """{"folder": "documents", "fileName": "Report.xlsx"}""");

        AllPassed(outcome);
        var saved = Path.Combine(outputs, "Report (2).xlsx");
        Assert.Equal(("saved_file", saved), (outcome.LocalData!.Kind, outcome.LocalData.Path));
        Assert.Equal(new DiskExcelFiles().HashOf(saved), outcome.Evidence!.ContentHash);
        Assert.Equal("theirs", File.ReadAllText(Path.Combine(outputs, "Report.xlsx")));
        // The name taken is Report (2).xlsx and the hash is that of the file on disk. The earlier
        // file keeps its text, and the open book takes the new name.
        Assert.Equal("Report (2).xlsx", book.Name);
    }

    /// <summary>
    /// Writing 9 to A1 without overwrite is refused because A1 already holds 1. The downloads
    /// folder fails because only documents resolves here, and an unknown session key is an
    /// ownership mismatch.
    /// </summary>
    [Theory]
    [InlineData("not_installed", "excel.read_range", """{"range": "A1"}""", IpcErrorCode.AdapterUnavailable)]
    [InlineData("busy", "excel.read_range", """{"range": "A1"}""", IpcErrorCode.Uncertain)]
    [InlineData("", "excel.delete_sheet", """{}""", IpcErrorCode.UnsupportedCapability)]
    [InlineData("", "excel.write_cells", """{"cells": [{"ref": "A1", "value": 9}]}""", IpcErrorCode.ArgsInvalid)]
    [InlineData("", "excel.write_cells", """{"cells": [{"ref": "A2", "formula": "=INDIRECT(A1)"}]}""", IpcErrorCode.ArgsInvalid)]
    [InlineData("", "excel.read_range", """{"workbook": "Data", "sessionKey": "wb", "range": "A1"}""", IpcErrorCode.ArgsInvalid)]
    [InlineData("", "excel.read_range", """{"sessionKey": "gone", "range": "A1"}""", IpcErrorCode.OwnershipMismatch)]
    [InlineData("protected", "excel.format", """{"range": "A1", "bold": true}""", IpcErrorCode.ArgsInvalid)]
    [InlineData("", "excel.save_as", """{"folder": "downloads", "fileName": "Data.xlsx"}""", IpcErrorCode.ActionFailed)]
    [InlineData("save_busy", "excel.save_as", """{"folder": "documents", "fileName": "Data.xlsx"}""", IpcErrorCode.Uncertain)]
    public async Task Refusals_change_nothing_and_carry_their_code(string setup, string capability, string args, IpcErrorCode code)
    {
        // Every case starts from Data.xlsx with 1 in A1, and the setup string then marks Excel as
        // missing or busy, the sheet as protected, or saving as busy.
        var sheet = _excel.AddBook("Data.xlsx").Sheets[0];
        sheet.Cells[new CellAddress(1, 1)] = (ExcelValue.Of(1), null);
        _excel.IsInstalled = setup != "not_installed";
        _excel.Busy = setup == "busy";
        sheet.Protected = setup == "protected";
        if (setup == "save_busy") _excel.SaveWriter = (_, _) => throw new ExcelBusyException();

        var e = await Assert.ThrowsAsync<AdapterException>(() => Run(capability, args));

        Assert.Equal(code, e.Code);
        // Only the two busy setups are retryable.
        Assert.Equal(setup.EndsWith("busy"), e.Retryable);
        Assert.Equal(ExcelValue.Of(1), sheet.Cells[new CellAddress(1, 1)].Value);
        Assert.Empty(sheet.Bold);
        Assert.Empty(Directory.EnumerateFiles(_documents, "*", SearchOption.AllDirectories));   // no file left behind
    }

    [Theory]
    [InlineData("readback")]
    [InlineData("name_error")]
    [InlineData("format")]
    public async Task A_result_that_does_not_read_back_needs_repair(string fault)
    {
        _excel.AddBook("Data.xlsx");
        // Each fault spoils one read-back: cell values read back as 0, computed values become an
        // error value, or the number format reads back as General after a date was asked for.
        _excel.ReadBackOverride = fault == "readback" ? (_, c) => c with { Value = ExcelValue.Of(0) } : null;
        _excel.ValueOverride = fault == "name_error" ? _ => ExcelValue.Error(2029) : null;
        _excel.FormatReadBackOverride = fault == "format" ? "General" : null;

        var e = await Assert.ThrowsAsync<AdapterException>(() => fault == "format"
            ? Run("excel.format", """{"range": "A1", "numberFormat": "date"}""")
            : Run("excel.write_cells", """{"overwrite": true, "cells": [{"ref": "A1", "value": 5}, {"ref": "A2", "formula": "=A1*2"}]}"""));

        Assert.Equal((IpcErrorCode.VerificationFailed, VerificationStatus.NeedsRepair), (e.Code, e.Verification));
        Assert.Contains(e.Checks, c => !c.Passed);
    }

    private sealed class Folders(string documents) : IKnownFolders
    {
        /// <summary>
        /// Only documents resolves, and downloads or any other key gives null.
        /// </summary>
        public string? Resolve(string key) => key == "documents" ? documents : null;
        public string? ResolveSecondary(string key) => null;
    }

    /// <summary>
    /// A plain dictionary store with its own task id, so sessions bound in one call are found by
    /// later calls in the same test.
    /// </summary>
    private sealed class Sessions : ITaskSessions
    {
        private readonly Dictionary<string, SessionHandle> _all = [];
        public Guid TaskId { get; } = Guid.NewGuid();
        public int Count => _all.Count;
        public bool IsEmpty => _all.Count == 0;
        public bool TryGet(string sessionKey, [MaybeNullWhen(false)] out SessionHandle handle) => _all.TryGetValue(sessionKey, out handle);
        public bool TryAdd(string sessionKey, SessionHandle handle) => _all.TryAdd(sessionKey, handle);
        public void Update(string sessionKey, SessionHandle handle) => _all[sessionKey] = handle;
        public bool Remove(string sessionKey) => _all.Remove(sessionKey);
    }
}
