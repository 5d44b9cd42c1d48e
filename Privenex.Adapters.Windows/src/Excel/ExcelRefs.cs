using System.Text.RegularExpressions;

namespace Privenex.Adapters.Windows.Excel;

/// <summary>
/// A1-notation parsing and writing rules, pure and independently testable. References are parsed
/// cell by cell, never by regex alone; regex only gates the shape at the tool boundary.
/// </summary>
public static partial class ExcelRefs
{
    /// <summary>The write-cell cap, enforced before any write happens.</summary>
    public const int MaxWriteCells = 500;
    /// <summary>The cap for the extent of any range supplied as an argument.</summary>
    public const int MaxRangeCells = 3_000;
    public const int MaxReadRows = 200;
    public const int MaxReadColumns = 15;
    public const int FormulaMax = 500;
    public const int TextMax = 1000;
    public const double NumberMax = 1e15;

    /// <summary>Excel's limits.</summary>
    public const int MaxColumn = 16_384;
    public const int MaxRow = 1_048_576;

    [GeneratedRegex(@"^[A-Za-z]{1,3}[1-9][0-9]{0,6}$", RegexOptions.CultureInvariant)]
    private static partial Regex StrictCell();

    [GeneratedRegex(@"^[A-Za-z]{1,3}[1-9][0-9]{0,6}(:[A-Za-z]{1,3}[1-9][0-9]{0,6})?$", RegexOptions.CultureInvariant)]
    private static partial Regex StrictRange();

    [GeneratedRegex(@"^\$?([A-Za-z]{1,3})\$?([1-9][0-9]{0,6})$", RegexOptions.CultureInvariant)]
    private static partial Regex CellWithDollars();

    /// <summary>Column letters to a 1-based number, or 0 when out of range.</summary>
    public static int ColumnNumber(string letters)
    {
        // Three letters cap the result at 18,278 (ZZZ), so the arithmetic cannot overflow; the
        // caller still checks MaxColumn.
        if (letters.Length is < 1 or > 3 || !letters.All(char.IsAsciiLetter)) return 0;
        var n = 0;
        var upper = letters.ToUpperInvariant();
        for (var i = 0; i < upper.Length; i++)
        {
            var c = upper[i];
            // Bijective base 26 with A as 1, so "AB" gives 1*26 + 2 = 28.
            n = n * 26 + (c - 'A' + 1);
        }
        return n;
    }

    public static string ColumnLetters(int n)
    {
        var letters = string.Empty;
        // Subtracting one before each step keeps Z as 26 rather than a carry, so 28 gives "AB";
        // zero or negative input gives an empty string.
        for (var m = n; m > 0; m = (m - 1) / 26)
        {
            var d = (m - 1) % 26;
            letters = (char)('A' + d) + letters;
        }
        return letters;
    }

    public static CellAddress? ParseCell(string text)
    {
        // Dollar signs are allowed here but not by the strict argument patterns, so internal
        // references may be absolute.
        var m = CellWithDollars().Match(text.Trim());
        if (!m.Success) return null;
        var col = ColumnNumber(m.Groups[1].Value);
        if (!int.TryParse(m.Groups[2].Value, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var row))
            return null;
        // The pattern admits up to seven digits and XFE-ZZZ, so this rejects rows past 1,048,576
        // and columns past 16,384.
        return col is < 1 or > MaxColumn || row is < 1 or > MaxRow ? null : new CellAddress(col, row);
    }

    /// <summary>Strict parse of a client-supplied cell argument.</summary>
    public static CellAddress? ParseArgCell(string text)
    {
        // Ten characters is the longest strict cell, three letters plus seven digits.
        if (text.Length > 10 || !StrictCell().IsMatch(text)) return null;
        return ParseCell(text);
    }

    /// <summary>Strict parse of a client-supplied range argument, normalised so start is up-left.</summary>
    public static RangeAddress? ParseArgRange(string text)
    {
        // Twenty-one characters is two ten-character cells and the colon.
        if (text.Length > 21 || !StrictRange().IsMatch(text)) return null;
        var parts = text.Split(':');
        var first = ParseCell(parts[0]);
        // A single cell becomes a one-cell range with equal corners.
        var second = parts.Length == 2 ? ParseCell(parts[1]) : first;
        if (first is null || second is null) return null;
        return new RangeAddress(
            new CellAddress(Math.Min(first.Value.Column, second.Value.Column), Math.Min(first.Value.Row, second.Value.Row)),
            new CellAddress(Math.Max(first.Value.Column, second.Value.Column), Math.Max(first.Value.Row, second.Value.Row)));
    }

    /// <summary>True when text begins with a character Excel would treat as a formula.</summary>
    public static bool LooksLikeFormula(string text) =>
        text.Length > 0 && text[0] is '=' or '+' or '-' or '@';

    /// <summary>
    /// True when assigning this text as a cell <i>value</i> would lose it, so the caller must mark
    /// it text first or it returns a success response describing a cell that no longer holds it:
    /// a leading quote is swallowed by Excel's text marker, a numeric-looking value is coerced, and
    /// a trailing percent is read as a percentage.
    /// </summary>
    public static bool NeedsTextMarker(string text)
    {
        var trimmed = text.Trim();
        // Whitespace-only text needs marking only when a leading quote would be swallowed.
        if (trimmed.Length == 0) return text.Length > 0 && text[0] == '\'';
        // The formula and quote checks use the untrimmed text, so a leading space defeats them.
        if (LooksLikeFormula(text) || text[0] == '\'' || trimmed.EndsWith('%')) return true;
        // Boolean words coerce to booleans, which breaks the value's type just as surely.
        if (trimmed.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return true;
        // Excel reads values through the current culture, so a number, percent, currency amount
        // or date in the user's own regional settings must be marked as text the same way an
        // invariant one is.
        if (!trimmed.Any(char.IsDigit)) return trimmed[0] == '#';
        // Both cultures are tried because the user's settings may use a different decimal
        // separator; slashes and colons are treated as possible dates or times, and a leading
        // currency sign or parenthesis as a possible amount.
        return double.TryParse(trimmed, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out _)
            || double.TryParse(trimmed, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out _)
            || DateTime.TryParse(trimmed, System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces, out _)
            || trimmed.Contains('/', StringComparison.Ordinal) || trimmed.Contains(':', StringComparison.Ordinal)
            || trimmed[0] is '#' or '$' or '£' or '€' or '₹' or '(';
    }

    /// <summary>The allow-listed number formats, mapped to Excel format codes.</summary>
    public static readonly IReadOnlyDictionary<string, string> FormatCodes =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["general"] = "General",
            ["number"] = "0",
            ["number_2dp"] = "0.00",
            ["thousands"] = "#,##0",
            ["thousands_2dp"] = "#,##0.00",
            ["percent"] = "0%",
            ["percent_2dp"] = "0.00%",
            ["date"] = "dd-mmm-yyyy",
            ["text"] = "@",
        };
}
