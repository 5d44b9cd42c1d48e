/*
 * Feeds fixed inputs to the Excel helpers and checks each verdict: range arguments are parsed and
 * normalised, cell text is flagged when Excel would coerce it, formulas are screened and compared
 * after Excel rewrites them, and spoken workbook names are matched against open ones. A null
 * expectation means the input must be refused or left unmatched.
 */
using Privenex.Adapters.Windows.Excel;

namespace Privenex.Adapters.Office.Tests;

/// <summary>The rules the Excel jobs rest on: A1 references, the formula allow-list, workbook matching.</summary>
public class ExcelRulesTests
{
    /// <summary>
    /// Cells is width times height. C2:AB10 spans columns 3 to 28 (26) and rows 2 to 10 (9), giving
    /// 234, and B3:A1 is reordered to A1:B3, giving 2 by 3 = 6. XFD1048576 is Excel's last cell, so
    /// one column or row past it fails, as do row 0, $ markers, a dangling colon and a sheet
    /// prefix.
    /// </summary>
    [Theory]
    [InlineData("A1", "A1", 1L)]
    [InlineData("B3:A1", "A1:B3", 6L)]
    [InlineData("c2:AB10", "C2:AB10", 234L)]
    [InlineData("XFD1048576", "XFD1048576", 1L)]
    [InlineData("XFE1", null, 0L)]
    [InlineData("A0", null, 0L)]
    [InlineData("A1048577", null, 0L)]
    [InlineData("$A$1", null, 0L)]
    [InlineData("A1:", null, 0L)]
    [InlineData("Sheet1!A1", null, 0L)]
    public void Range_arguments_parse_strictly_and_normalise(string text, string? range, long cells)
    {
        var parsed = ExcelRefs.ParseArgRange(text);
        Assert.Equal(range, parsed?.Text);
        // A refused text yields null, so ?? 0 lets the refused rows expect zero cells.
        Assert.Equal(cells, parsed?.Cells ?? 0);
    }

    /// <summary>
    /// Leading zeros, a leading equals sign, a percent, a boolean word, a fraction or date shape
    /// and a leading apostrophe would be changed or swallowed on entry, so they need the marker.
    /// Words that merely contain digits do not.
    /// </summary>
    [Theory]
    [InlineData("007", true)]
    [InlineData("=1+1", true)]
    [InlineData("50%", true)]
    [InlineData("true", true)]
    [InlineData("3/4", true)]
    [InlineData("'quoted", true)]
    [InlineData("Hello world", false)]
    [InlineData("Room 12b", false)]
    public void Text_that_Excel_would_coerce_gets_a_marker(string text, bool marker) =>
        Assert.Equal(marker, ExcelRefs.NeedsTextMarker(text));

    /// <summary>
    /// Dollar signs, whole columns, lower-case and dotted names, and string concatenation pass. A
    /// missing equals sign, an unlisted function, another sheet or workbook, an array constant, an
    /// error literal, an open bracket, a column past XFD and a line break all fail.
    /// </summary>
    [Theory]
    [InlineData("=SUM(A1:A3)", true)]
    [InlineData("=round(average($B$2:B9), 2) & \" total\"", true)]
    [InlineData("=IF(A1>0,STDEV.S(B:B),0)", true)]
    [InlineData("SUM(A1)", false)]
    [InlineData("=INDIRECT(\"A1\")", false)]
    [InlineData("=WEBSERVICE(\"x\")", false)]
    [InlineData("=FOO(1)", false)]
    [InlineData("=Sheet2!A1", false)]
    [InlineData("=[Other.xlsx]Sheet1!A1", false)]
    [InlineData("={1,2}", false)]
    [InlineData("=#REF!+1", false)]
    [InlineData("=(A1+1", false)]
    [InlineData("=XFE1+1", false)]
    [InlineData("=A1\n+1", false)]
    public void Formula_policy_allows_only_listed_functions_on_the_same_sheet(string formula, bool ok) =>
        Assert.Equal(ok, ExcelFormulaPolicy.Check(formula).Ok);

    /// <summary>
    /// Names and references compare upper-cased, with spaces dropped, .5 as 0.5 and _xlfn.
    /// stripped. Quoted text keeps its case, and a null read-back never matches.
    /// </summary>
    [Theory]
    [InlineData("=sum(a1, .5)", "=SUM(A1,0.5)", true)]
    [InlineData("=_xlfn.STDEV.S(A1:A3)", "=STDEV.S(A1:A3)", true)]
    [InlineData("=\"abc\"", "=\"ABC\"", false)]
    [InlineData("=A1", null, false)]
    public void Formula_read_back_compares_as_Excel_rewrites_it(string written, string? readBack, bool same) =>
        Assert.Equal(same, ExcelFormulaPolicy.SameFormula(written, readBack));

    /// <summary>
    /// Two hits in one tier give no name plus the ambiguous flag rather than a pick. No hit in any
    /// tier gives no name and no flag.
    /// </summary>
    [Theory]
    [InlineData("sales report.XLSX", "Sales Report.xlsx|Sales.xlsx", "Sales Report.xlsx", false)]   // 1 exact title
    [InlineData("the sales report spreadsheet", "Sales Report.xlsx|Sales.xlsx", "Sales Report.xlsx", false)] // 2 stem
    [InlineData("forecast", "Q1 Forecast.xlsm|Notes.csv", "Q1 Forecast.xlsm", false)]              // 3 words
    [InlineData("budget", "Budget 2024.xlsx|Budget 2023.xlsx", null, true)]                        // 3, two hits
    [InlineData("salesrep", "Sales Report.xlsx|Notes.csv", "Sales Report.xlsx", false)]            // 4 prefix
    [InlineData("nots", "Notes.csv|Sales.xlsx", "Notes.csv", false)]                               // 5 spelling
    [InlineData("budjit", "Budget.xlsx|Sales.xlsx", "Budget.xlsx", false)]                         // 6 same key
    [InlineData("bujet", "Budget.xlsx|Sales.xlsx", "Budget.xlsx", false)]                          // 7 sounds alike
    [InlineData("inventory", "Budget.xlsx|Sales.xlsx", null, false)]
    public void Workbook_matcher_takes_the_first_tier_with_hits_and_never_guesses(
        string spoken, string names, string? expected, bool ambiguous) =>
        Assert.Equal(new WorkbookMatcher.Result(expected, ambiguous), WorkbookMatcher.Match(spoken, names.Split('|')));
}
