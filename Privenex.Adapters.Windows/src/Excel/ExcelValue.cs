using System.Globalization;

namespace Privenex.Adapters.Windows.Excel;

/// <summary>
/// One cell's value as Excel holds it. A record struct, so <c>default</c> is Empty and two values
/// compare by content.
/// </summary>
public readonly record struct ExcelValue
{
    private ExcelValue(ExcelValueKind kind, double number = 0, string? text = null, bool? boolean = null, int errorCode = 0)
    {
        Kind = kind;
        Number = number;
        Text = text;
        Bool = boolean;
        ErrorCode = errorCode;
    }

    public ExcelValueKind Kind { get; }
    public double Number { get; }
    public string? Text { get; }
    public bool? Bool { get; }

    /// <summary>Excel's error number (CVErr): 2007 #DIV/0!, 2015 #VALUE!, 2023 #REF!, 2029 #NAME?, 2036 #NUM!.</summary>
    public int ErrorCode { get; }

    public static ExcelValue Empty => default;
    public static ExcelValue Of(double number) => new(ExcelValueKind.Number, number: number);
    public static ExcelValue Of(string text) => new(ExcelValueKind.Text, text: text);
    public static ExcelValue Of(bool value) => new(ExcelValueKind.Boolean, boolean: value);
    public static ExcelValue Error(int code) => new(ExcelValueKind.Error, errorCode: code);

    public bool IsEmpty => Kind == ExcelValueKind.Empty;

    /// <summary>#NAME? or #REF!: Excel did not understand what the formula names.</summary>
    public bool IsNotUnderstood => Kind == ExcelValueKind.Error && ErrorCode is 2029 or 2023;

    /// <summary>The value as text, as a reader would see it.</summary>
    public string Display => Kind switch
    {
        ExcelValueKind.Number => Number.ToString(CultureInfo.InvariantCulture),
        ExcelValueKind.Text => Text ?? string.Empty,
        ExcelValueKind.Boolean => Bool is true ? "TRUE" : "FALSE",
        ExcelValueKind.Error => ErrorCode switch
        {
            2000 => "#NULL!",
            2007 => "#DIV/0!",
            2015 => "#VALUE!",
            2023 => "#REF!",
            2029 => "#NAME?",
            2036 => "#NUM!",
            2042 => "#N/A",
            _ => "#ERROR!",
        },
        _ => string.Empty,
    };
}

/// <summary>A cell: its value and, where it has one, its formula.</summary>
public sealed record ExcelCell(ExcelValue Value, string? Formula = null)
{
    public static ExcelCell Blank { get; } = new(ExcelValue.Empty);

    /// <summary>No value and no formula.</summary>
    public bool IsEmpty => Value.IsEmpty && Formula is null;
}

/// <summary>The formatting of a range; a null member means the cells of the range differ.</summary>
public sealed record ExcelFormat(bool? Bold, string? NumberFormat);

/// <summary>The verdict on a formula: allowed (with the functions it calls), or refused and why.</summary>
public sealed record FormulaCheck(bool Ok, IReadOnlyList<string> Functions, string? Reason)
{
    public static FormulaCheck Fail(string reason) => new(false, [], reason);
}

/// <summary>Excel refused the call because a cell is being edited or a dialog is open.</summary>
public sealed class ExcelBusyException : Exception
{
    public ExcelBusyException() : base("Excel is busy.") { }
    public ExcelBusyException(Exception inner) : base("Excel is busy.", inner) { }
}

/// <summary>A call into Excel failed.</summary>
public sealed class ExcelCallException(string message, Exception? inner = null) : Exception(message, inner);
