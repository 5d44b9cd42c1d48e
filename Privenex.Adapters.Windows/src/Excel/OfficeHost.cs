using System;

namespace Privenex.Adapters.Windows.Excel;

/// <summary>
/// One Excel: attach to the running one, or start it.
/// </summary>
public interface IExcelHost
{
    /// <summary>
    /// Asked apart from Attach, because a null from Attach only means Excel isn't running, not that
    /// it is missing.
    /// </summary>
    bool IsInstalled { get; }

    /// <summary>
    /// The user's own Excel; null when Excel is not running.
    /// </summary>
    IExcelApp? Attach();

    /// <summary>
    /// Excel to write a new workbook in: the running one, otherwise one that is
    /// started. Null when Excel is not installed.
    /// </summary>
    IExcelApp? AttachOrStart();
}

/// <summary>One Excel instance.</summary>
public interface IExcelApp : IDisposable
{
    /// <summary>
    /// Tells instances apart, since AttachOrStart may return the user's running Excel or a newly
    /// started one.
    /// </summary>
    int ProcessId { get; }

    /// <summary>Open workbooks (empty when none are open).</summary>
    System.Collections.Generic.IReadOnlyList<string> WorkbookNames();

    /// <summary>The workbook in front of the user, or null when none is open.</summary>
    string? ActiveWorkbookName();

    /// <summary>An open workbook by name; null when it is not open.</summary>
    IExcelWorkbook? Workbook(string name);

    /// <summary>
    /// A new empty workbook in this instance; its full path, or empty when it
    /// could not be verified as the one just added.
    /// </summary>
    string AddWorkbook();
}
