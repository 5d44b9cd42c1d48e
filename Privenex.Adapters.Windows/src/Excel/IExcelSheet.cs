using System;
using System.Collections.Generic;
using Privenex.Contracts;

namespace Privenex.Adapters.Windows.Excel;

/// <summary>
/// One worksheet of a workbook. Cells are addressed by A1 reference.
/// </summary>
public interface IExcelSheet : IDisposable
{
    string Name { get; }

    /// <summary>True when Excel reports the sheet protected.</summary>
    bool IsProtected { get; }

    /// <summary>
    /// The value of every cell of <paramref name="range"/>.
    /// </summary>
    ExcelCell[,] Read(RangeAddress range);

    /// <summary>Write one number.</summary>
    void WriteNumber(CellAddress cell, double value);

    /// <summary>
    /// Write one text value; <paramref name="asText"/> keeps it stored as text.
    /// </summary>
    void WriteText(CellAddress cell, string text, bool asText);

    /// <summary>
    /// Write one formula text.
    /// </summary>
    void WriteFormula(CellAddress cell, string formula);

    /// <summary>
    /// Calculate <paramref name="cells"/> when the workbook is in manual
    /// calculation mode.
    /// </summary>
    void CalculateIfManual(IReadOnlyCollection<CellAddress> cells);

    /// <summary>
    /// Lets formatting be read back and compared after SetBold, SetNumberFormat or AutoFitColumns;
    /// FormatMismatch is the text for when it differs.
    /// </summary>
    ExcelFormat ReadFormat(RangeAddress range);
    /// <summary>
    /// Takes a bool, so it can clear bold as well as set it.
    /// </summary>
    void SetBold(RangeAddress range, bool bold);

    /// <summary>Set a number format code.</summary>
    void SetNumberFormat(RangeAddress range, string code);

    /// <summary>Fit the columns of <paramref name="range"/> to their content.</summary>
    void AutoFitColumns(RangeAddress range);
}
