using System.Globalization;

namespace Privenex.Adapters.Windows.Excel;

/// <summary>One cell, by 1-based column and row; its text is the A1 form ("C5").</summary>
public readonly record struct CellAddress(int Column, int Row)
{
    public override string ToString() => ExcelRefs.ColumnLetters(Column) + Row.ToString(CultureInfo.InvariantCulture);
}

/// <summary>A rectangle of cells from its top-left to its bottom-right cell.</summary>
public readonly record struct RangeAddress(CellAddress First, CellAddress Last)
{
    public int Rows => Last.Row - First.Row + 1;
    public int Columns => Last.Column - First.Column + 1;

    /// <summary>Long, because a whole sheet holds more than 2^31 cells.</summary>
    public long Cells => (long)Rows * Columns;

    /// <summary>"A1:B3", or "A1" for a single cell.</summary>
    public string Text => First == Last ? First.ToString() : $"{First}:{Last}";

    public static RangeAddress Of(CellAddress cell) => new(cell, cell);

    public override string ToString() => Text;
}
