using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Privenex.Adapters.Windows.Excel;

/// <summary>
/// One workbook of one Excel instance.
/// </summary>
public interface IExcelWorkbook : IDisposable
{
    string Name { get; }
    /// <summary>
    /// FullName is the full path, the form AddWorkbook returns; Name is the short name
    /// WorkbookNames lists.
    /// </summary>
    string FullName { get; }
    bool IsReadOnly { get; }

    /// <summary>Sheet names, in Excel's own order.</summary>
    IReadOnlyList<string> SheetNames();

    /// <summary>The sheet in front, or null when what is in front is not a worksheet.</summary>
    string? ActiveSheetName();

    /// <summary>A sheet of this workbook by name; null when it is not a sheet here.</summary>
    IExcelSheet? Sheet(string name);

    void SaveAsXlsx(string path);
}
