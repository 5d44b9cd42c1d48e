using System.Text.RegularExpressions;

namespace Privenex.Adapters.Windows.Excel;

/// <summary>What Excel.WriteFormulas may put in a cell.<para>A formula may read cells of the
/// same sheet and may call an allowed function, and only that. A sheet qualifier, another
/// workbook, an array, an error value, or an identifier that is not a cell range or an allowed
/// function is refused.</para></summary>
public static partial class ExcelFormulaPolicy
{
    /// <summary>The functions a written formula may call. Deliberately small: anything left out
    /// is refused rather than passed through.</summary>
    public static readonly IReadOnlyList<string> Functions =
    [
        "SUM", "AVERAGE", "MIN", "MAX", "COUNT", "COUNTA", "ROUND", "ROUNDUP", "ROUNDDOWN", "ABS",
        "IF", "IFERROR", "AND", "OR", "NOT", "SUMIF", "COUNTIF", "AVERAGEIF", "VLOOKUP", "XLOOKUP",
        "INDEX", "MATCH", "CONCAT", "TEXT", "LEFT", "RIGHT", "MID", "LEN", "TRIM", "UPPER", "LOWER",
        "TODAY", "DATE", "YEAR", "MONTH", "DAY", "PI", "SQRT", "POWER", "MOD", "PRODUCT", "SUMPRODUCT",
        "MEDIAN", "STDEV.S",
    ];

    // These are refused explicitly, and named in the refusal, so a caller who asks for one is
    // told why rather than being told the function is unknown.
    public static readonly IReadOnlyList<string> RefusedFunctions =
    [
        "INDIRECT", "HYPERLINK", "WEBSERVICE", "FILTERXML", "CALL", "REGISTER", "REGISTER.ID", "EXEC",
        "RTD", "DDE", "INFO", "CELL", "EVALUATE",
    ];

    private static readonly HashSet<string> Allowed = new(Functions, StringComparer.Ordinal);
    private static readonly HashSet<string> Refused = new(RefusedFunctions, StringComparer.Ordinal);

    private const string Operators = "+-*/^&%=<>,()";

    private const int MaxLength = 500;

    /// <summary>A number at the start of the text, as it is written in a formula: 1, 1.5, .5, or a
    /// number in scientific form. A leading sign is not part of it (it is the operator before it).</summary>
    [GeneratedRegex(@"^(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?[0-9]+)?", RegexOptions.CultureInvariant)]
    private static partial Regex NumberToken();

    /// <summary>
    /// A dotted name such as STDEV.S is matched whole, and the name is upper-cased before the
    /// lookup, so sum( and SUM( are checked as the same function.
    /// </summary>
    [GeneratedRegex(@"^([A-Za-z_][A-Za-z0-9_.]*)\s*\(", RegexOptions.CultureInvariant)]
    private static partial Regex FunctionToken();
    // $? before the column and again before the row, both of them: a whole column (C:C, B:E)
    // has no row at all, and is matched separately below.
    [GeneratedRegex(@"^(\$?[A-Za-z]{1,3}\$?[0-9]{1,7})(?::(\$?[A-Za-z]{1,3}\$?[0-9]{1,7}))?(?![A-Za-z0-9_.(!])", RegexOptions.CultureInvariant)]
    private static partial Regex RangeToken();

    /// <summary>A whole column or a whole run of columns (C:C, B:E), each optionally with $.</summary>
    [GeneratedRegex(@"^(\$?[A-Za-z]{1,3}):(\$?[A-Za-z]{1,3})(?![A-Za-z0-9_.(!])", RegexOptions.CultureInvariant)]
    private static partial Regex ColumnsToken();
    /// <summary>Anything left over that would be read as a name — a function written any way the
    /// tokens above did not catch.</summary>
    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_.]*", RegexOptions.CultureInvariant)]
    private static partial Regex WordToken();

    private static bool IsIdentStart(char c) => char.IsAsciiLetter(c) || c == '$' || c == '_';

    /// <summary>Whether a formula is one PRIVENEX will write.</summary>
    public static FormulaCheck Check(string formula)
    {
        if (formula is null || !formula.StartsWith('='))
        {
            return FormulaCheck.Fail("a formula must start with =");
        }
        if (formula.Length > MaxLength)
        {
            return FormulaCheck.Fail($"a formula can be at most {MaxLength} characters");
        }
        // Every character below 32 is refused, including tab, carriage return and line feed.
        if (formula.Any(c => c < 32))
        {
            return FormulaCheck.Fail("a formula cannot contain line breaks or control characters");
        }

        var body = formula[1..];
        // A body of spaces alone, as in "=   ", is refused as well as a lone "=".
        if (body.Trim().Length == 0)
        {
            return FormulaCheck.Fail("the formula is empty");
        }

        var functions = new List<string>();
        var depth = 0;
        var i = 0;
        while (i < body.Length)
        {
            var c = body[i];
            if (c == ' ') { i++; continue; }
            if (c == '"')
            {
                // Text inside the formula has no operator or range in it. A doubled quote is a
                // quote inside the text rather than the end of it.
                int closeQuote = i + 1;
                // A doubled quote moves past both characters at once, so "a""b" stays one piece of
                // text and ends only at the last single quote.
                for (;;)
                {
                    if (closeQuote >= body.Length)
                    {
                        return FormulaCheck.Fail("a piece of quoted text is not closed");
                    }
                    if (body[closeQuote] != '"')
                    {
                        closeQuote++;
                    }
                    else if (closeQuote + 1 < body.Length && body[closeQuote + 1] == '"')
                    {
                        closeQuote += 2;
                    }
                    else
                    {
                        break;
                    }
                }
                // Excel allows at most 255 characters of text in a formula.
                if (closeQuote - i - 1 > 255)
                {
                    return FormulaCheck.Fail("quoted text in a formula can be at most 255 characters");
                }
                i = closeQuote + 1;
                continue;
            }
            if (char.IsAsciiDigit(c) || c == '.')
            {
                // A leading sign is the operator before the number, not the number's own; the
                // digits of a cell (D26) are read with its letters in the branch that reads a
                // name, so they never reach here as a number.
                var number = NumberToken().Match(body[i..]);
                if (!number.Success)
                {
                    return FormulaCheck.Fail("a number in the formula is not written correctly");
                }
                i += number.Length;
                // A number followed directly by a letter is not a formula at all — 2A is not a
                // cell and not a number.
                if (i < body.Length && IsIdentStart(body[i]))
                {
                    return FormulaCheck.Fail("a number in the formula is not written correctly");
                }
                continue;
            }
            if (IsIdentStart(c))
            {
                var name = body[i..];
                var function = FunctionToken().Match(name);
                if (function.Success)
                {
                    var call = function.Groups[1].Value.ToUpperInvariant();
                    if (Refused.Contains(call))
                    {
                        return FormulaCheck.Fail($"{call} is not allowed in formulas PRIVENEX writes");
                    }
                    if (!Allowed.Contains(call))
                    {
                        return FormulaCheck.Fail($"{call} is not one of the functions PRIVENEX can use");
                    }
                    functions.Add(call);
                    i += function.Length;
                    // The call's opening bracket was taken with the name, so it counts toward the
                    // depth here; its closing bracket is counted by the operator branch.
                    depth++;
                    continue;
                }
                // The function match is tried first, so A1( is read as a call to a function named
                // A1 rather than as a cell followed by a bracket.
                var range = RangeToken().Match(name);
                if (range.Success)
                {
                    // Each end of the range must be a cell on the sheet.
                    if (ExcelRefs.ParseCell(range.Groups[1].Value) is null
                        || (range.Groups[2].Success && ExcelRefs.ParseCell(range.Groups[2].Value) is null))
                    {
                        return FormulaCheck.Fail("a cell in the formula is outside the sheet");
                    }
                    i += range.Length;
                    continue;
                }
                var columns = ColumnsToken().Match(name);
                if (columns.Success)
                {
                    // The $ marks are removed first because ColumnNumber is given bare letters;
                    // 16384 is the last column a sheet has.
                    var from = ExcelRefs.ColumnNumber(columns.Groups[1].Value.Replace("$", string.Empty, StringComparison.Ordinal));
                    var to = ExcelRefs.ColumnNumber(columns.Groups[2].Value.Replace("$", string.Empty, StringComparison.Ordinal));
                    if (from < 1 || to < 1 || from > ExcelRefs.MaxColumn || to > ExcelRefs.MaxColumn)
                    {
                        return FormulaCheck.Fail("a column in the formula is outside the sheet");
                    }
                    i += columns.Length;
                    continue;
                }
                var word = WordToken().Match(name);
                // When nothing matches as a word (a lone $ or _ that starts no name), the single
                // character is reported instead.
                var identifier = word.Success ? word.Value : c.ToString();
                if (identifier.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                    || identifier.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                {
                    i += identifier.Length;
                    continue;
                }
                // A name followed by ! is a sheet qualifier; a name standing alone is not a cell
                // and not a function the policy allows.
                if (i + identifier.Length < body.Length && body[i + identifier.Length] == '!')
                {
                    return FormulaCheck.Fail("formulas can only use cells on the same sheet");
                }
                // The echoed name is cut to 20 characters so a long invalid name does not flood
                // the refusal message.
                return FormulaCheck.Fail($"\"{(identifier.Length > 20 ? identifier[..20] : identifier)}\" is not a cell or an allowed function");
            }
            switch (c)
            {
                case '!' or '\'':
                    return FormulaCheck.Fail("formulas can only use cells on the same sheet");
                case '[' or ']':
                    return FormulaCheck.Fail("formulas cannot refer to other workbooks");
                case '{' or '}':
                    return FormulaCheck.Fail("formulas cannot use array constants");
                case '#':
                    return FormulaCheck.Fail("formulas cannot contain error values or # references");
                case '@':
                    return FormulaCheck.Fail("formulas cannot use @");
                case ':':
                    return FormulaCheck.Fail("a range in the formula is not written correctly");
                default:
                    if (!Operators.Contains(c, StringComparison.Ordinal))
                    {
                        return FormulaCheck.Fail($"\"{c}\" is not allowed in a formula");
                    }
                    if (c == '(') { depth++; }
                    if (c == ')')
                    {
                        depth--;
                        // Going below zero means a ) came before its matching (, as in =)(; the
                        // later check catches a ( that is never closed.
                        if (depth < 0)
                        {
                            return FormulaCheck.Fail("the brackets in the formula do not match");
                        }
                    }
                    i++;
                    continue;
            }
        }
        if (depth != 0)
        {
            return FormulaCheck.Fail("the brackets in the formula do not match");
        }

        // Each function is listed once, in the order of its first use: =SUM(A1)+SUM(B1) gives
        // [SUM].
        return new FormulaCheck(true, functions.Distinct(StringComparer.Ordinal).ToList(), null);
    }

    // --- comparing a formula Excel has rewritten ---

    /// <summary>Strips what Excel adds when it stores a formula: functions it files under
    /// _xlfn./_xlws., spaces, letters raised to capitals outside quoted text, and a number
    /// written two ways (0.5 and .5, 1E2 and 100).</summary>
    public static string Canonical(string formula)
    {
        // Both prefixes are removed anywhere, quoted text included, before the scan begins.
        var text = formula.Replace("_xlfn.", string.Empty, StringComparison.OrdinalIgnoreCase)
                          .Replace("_xlws.", string.Empty, StringComparison.OrdinalIgnoreCase);
        var sb = new System.Text.StringBuilder(text.Length);
        var i = 0;
        while (i < text.Length)
        {
            var c = text[i];
            if (c == '"')
            {
                // Up to the next quote that closes the text — a doubled quote inside it is a
                // quote the text contains rather than the end of it — with nothing changed.
                int closeQuote = i + 1;
                // An unclosed quote runs on to the end of the text, and Math.Min keeps the copy
                // within bounds.
                while (closeQuote < text.Length
                    && (text[closeQuote] != '"'
                        || (closeQuote + 1 < text.Length && text[closeQuote + 1] == '"')))
                {
                    closeQuote += text[closeQuote] == '"' ? 2 : 1;
                }
                var end = Math.Min(closeQuote + 1, text.Length);
                sb.Append(text, i, end - i);
                i = end;
                continue;
            }
            if (c == ' ') { i++; continue; }
            // A digit after a letter, digit, $, . or _ belongs to a cell or name (the 26 of D26)
            // and is kept as it stands rather than read as a number.
            var afterThis = sb.Length > 0
                && (char.IsAsciiLetterOrDigit(sb[^1]) || sb[^1] is '$' or '.' or '_');
            if ((char.IsAsciiDigit(c) || c == '.') && !afterThis)
            {
                var number = NumberToken().Match(text[i..]);
                if (number.Success && double.TryParse(number.Value, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var value))
                {
                    // Numbers are re-rendered from their value, so 0.5 and .5 come out the same.
                    sb.Append(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
                    i += number.Length;
                    continue;
                }
            }
            // Everything outside quoted text is upper-cased, so sum(a1) and SUM(A1) compare equal.
            sb.Append(char.ToUpperInvariant(c));
            i++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// A null read-back never matches, even when the written formula is empty.
    /// </summary>
    public static bool SameFormula(string written, string? readBack)
        => readBack is not null && string.Equals(Canonical(written), Canonical(readBack), StringComparison.Ordinal);
}
