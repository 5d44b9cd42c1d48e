/*
 * Tests the document engine directly, without the adapter. It covers DocumentCompare on sheets,
 * text pages and an empty table, EngineeringCalc's unit handling and refusals, and OfficeText on a
 * damaged workbook. Sheet and Text build one-unit ExtractedDocuments in memory, so no file is read
 * there.
 */
using Privenex.Adapters.Documents;

namespace Privenex.Adapters.Documents.Tests;

public class EngineTests
{
    private static ExtractedDocument Sheet(params string[][] rows) =>
        new("s.xlsx", "xlsx", UnitKind.Sheet, 1,
            [new DocUnit(1, "Parts", [], [new DocTable(rows.Select(r => (IReadOnlyList<string>)r).ToList())])], false, "");

    private static ExtractedDocument Text(params string[] lines) =>
        new("t.pdf", "pdf", UnitKind.Page, 1, [new DocUnit(1, "page 1", lines, [])], false, "");

    [Fact]
    public void Sheets_match_rows_on_the_key_column_so_an_inserted_row_is_one_addition()
    {
        var a = Sheet(["Part ID", "Qty"], ["P1", "4"], ["P2", "5"]);
        var b = Sheet(["Part ID", "Qty"], ["P0", "1"], ["P1", "4"], ["P2", "6"]);

        // The key "id" picks the Part ID column. Pairing by key makes the inserted P0 one addition
        // rather than shifting every later row. It is reported as Parts row 2, its place under the
        // header in the second sheet.
        var r = DocumentCompare.Compare(a, b, "id");

        Assert.Equal((1, 0, 1), (r.Added, r.Removed, r.Changed));
        Assert.Contains(r.Rows, row => row[0] == "changed" && row[2] == "P2 · Qty" && row[3] == "5" && row[4] == "6");
        Assert.Contains(r.Rows, row => row[0] == "added" && row[1] == "Parts row 2" && row[2] == "P0");
    }

    [Fact]
    public void Text_is_compared_in_order_with_an_edited_line_as_a_change()
    {
        // With an empty key, lines are matched in order: two against 2 is one change, the extra
        // four is one addition, and each row's key cell stays empty.
        var r = DocumentCompare.Compare(Text("one", "two", "three"), Text("one", "2", "three", "four"), "");

        Assert.Equal((1, 0, 1), (r.Added, r.Removed, r.Changed));
        Assert.Equal(["changed", "page 1", "", "two", "2"], r.Rows[0]);
        Assert.Equal(["added", "page 1", "", "", "four"], r.Rows[1]);
    }

    [Fact]
    public void An_empty_table_compares_without_failing()
    {
        var empty = new ExtractedDocument("e.pdf", "pdf", UnitKind.Page, 1,
            [new DocUnit(1, "page 1", [], [new DocTable([])])], false, "");
        var other = new ExtractedDocument("o.pdf", "pdf", UnitKind.Page, 1,
            [new DocUnit(1, "page 1", [], [new DocTable([["a"], ["b"]])])], false, "");

        // Both rows of the other table count as additions against a table that has none.
        var r = DocumentCompare.Compare(empty, other, "");

        Assert.Equal(2, r.Added);
    }

    /// <summary>
    /// 212 °F is 100 °C, and 2 bar is about 29.0075 psi, shown as 29.01. For pipe_velocity, 36 m3/s
    /// through a 6000 mm (6 m) bore of area π·3² ≈ 28.27 m² gives 1.273 m/s.
    /// </summary>
    [Theory]
    [InlineData("convert", "value", 212, "degF", "degC", "100", "°C")]
    [InlineData("convert", "value", 2, "bar", "psi", "29.01", "psi")]
    [InlineData("pipe_velocity", null, 0, null, null, "1.273", "m/s")]
    public void Calculator_converts_units_before_computing(string formula, string? name, double value, string? unit,
        string? toUnit, string expected, string expectedUnit)
    {
        CalcInput[] inputs = name is null
            ? [new("flow", 36, "m3/s"), new("diameter", 6000, "mm")]
            : [new(name, value, unit!)];

        var result = EngineeringCalc.Evaluate(formula, inputs, toUnit).Results[0];

        Assert.Equal((expected, expectedUnit), (result.Value, result.Unit));
    }

    [Theory]
    [InlineData("pipe_velocity", "flow", 1, "furlong", null, "I don't know the unit 'furlong'.")]
    [InlineData("pipe_velocity", "diameter", 1, "bar", null, "Inside diameter can't be given in bar.")]
    [InlineData("pipe_velocity", "diameter", 0, "mm", null, "Inside diameter must be more than zero.")]
    [InlineData("convert", "value", -300, "degC", "K", "That temperature is below absolute zero.")]
    [InlineData("convert", "value", 1, "bar", "m", "bar can't be converted to m.")]
    [InlineData("pump_flow", "flow", 1, "m3/h", null, "That formula isn't in my library.")]
    public void Calculator_refuses_what_it_cannot_compute(string formula, string name, double value, string unit,
        string? toUnit, string message)
    {
        // For pipe_velocity a valid flow is added beside any other input, so only the named input
        // is at fault.
        CalcInput[] inputs = formula == "pipe_velocity" && name != "flow"
            ? [new("flow", 1, "m3/h"), new(name, value, unit)]
            : [new(name, value, unit)];

        var ex = Assert.Throws<CalcException>(() => EngineeringCalc.Evaluate(formula, inputs, toUnit));

        Assert.Equal(message, ex.Message);
    }

    [Fact]
    public void A_damaged_workbook_is_a_read_error()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, "not a zip");
        try
        {
            // An .xlsx is a zip package, so plain text under that name must surface as a
            // DocumentReadException.
            Assert.Throws<DocumentReadException>(() =>
                OfficeText.ReadXlsx(path, "bad.xlsx", "", ReadLimits.Default, CancellationToken.None));
        }
        finally { File.Delete(path); }
    }
}
