/*
 * Holds the fixed sentences shown to the user when an Excel step is refused or ends badly, as
 * public constants that callers pick by name. Sentences saying nothing was changed or overwritten
 * belong to refusals made before anything is touched. Those asking the user to check the sheet,
 * Excel or the file come after a change that may be partial or unconfirmed. Being const, these
 * strings are built into calling assemblies, so those keep the old wording until they are rebuilt.
 */
namespace Privenex.Adapters.Windows.Excel;

/// <summary>The texts the user sees for the Excel steps.</summary>
public static class ExcelTexts
{
    /// <summary>
    /// Plain wording for the user; none of these texts carries a code or an error detail.
    /// </summary>
    public const string NotInstalled = "Microsoft Excel isn't installed on this PC, so I can't do that in Excel.";
    public const string Busy = "Excel is busy right now (a cell may be in edit mode or a dialog is open). Finish that, then ask me again.";
    public const string NoWorkbook = "Excel isn't open with a workbook right now. Open your workbook, or ask me to start a new one.";
    public const string WorkbookNotFound = "I couldn't find an open workbook with that name in Excel.";
    public const string WorkbookAmbiguous = "More than one open workbook matches that name; please say a bit more of its name.";
    /// <summary>
    /// Refers to a workbook the assistant itself started, not one the user opened.
    /// </summary>
    public const string SessionMissing = "I don't have the workbook I started any more. Please ask me to start a new one.";
    /// <summary>
    /// For a request that names a workbook and also refers to the one the assistant started.
    /// </summary>
    public const string BothTargets = "Tell me which workbook: its name, or the one I started, not both.";
    public const string SheetNotFound = "I couldn't find a sheet with that name in that workbook.";
    public const string ActiveNotWorksheet = "The sheet in front isn't a worksheet. Tell me which sheet to use.";
    public const string Protected = "That sheet is protected, so I didn't change it.";
    public const string ReadOnly = "That workbook is open as read-only, so I didn't change it.";
    public const string FormulaRefused = "That formula uses something I don't write in Excel, so I didn't change anything.";
    /// <summary>
    /// Points the user at asking for a replacement, so a write that overwrites must be a separate
    /// choice.
    /// </summary>
    public const string NotEmpty = "Some of those cells already have something in them, so I didn't change anything. Ask me to replace them if that's what you want.";
    /// <summary>
    /// The 500 here is only words; nothing in this class ties it to a check, so it must be kept in
    /// step by hand.
    /// </summary>
    public const string TooManyCells = "That's more cells than I write in one go (500 at most), so I didn't change anything.";
    public const string BadCellRef = "One of those cell addresses isn't a cell on the sheet, so I didn't change anything.";
    public const string DuplicateCell = "The same cell is listed twice, so I didn't change anything.";
    public const string CellNeedsOne = "Each cell needs either a value or a formula, so I didn't change anything.";
    public const string BadNumber = "One of those numbers is too big or isn't a number I can write, so I didn't change anything.";
    public const string BadText = "One of those pieces of text is too long or has characters I can't write, so I didn't change anything.";
    public const string BadRange = "That isn't a range of cells I can use.";
    /// <summary>
    /// Same as above for 3000: the figure lives only in this sentence.
    /// </summary>
    public const string RangeTooBig = "That range is too big; I work with at most 3000 cells at a time.";
    public const string FormatNothing = "Tell me how to format those cells: bold, a number format or fitting the columns.";
    public const string BadNumberFormat = "That isn't a number format I can use.";
    public const string SessionReused = "That step reuses a session name that is already in use in this task.";
    public const string BadFileName = "That isn't a file name I can save a workbook as.";
    public const string BadFolder = "That folder is not one I can save to.";
    public const string FolderMissing = "That folder could not be found on this PC.";
    /// <summary>
    /// Quotes the output folder's name, so renaming that folder means editing this text too.
    /// </summary>
    public const string OutputLink = "'PRIVENEX outputs' is a link to somewhere else, so I won't save there.";
    public const string NoFreeName = "I couldn't find a free file name there. Nothing was overwritten.";
    public const string SaveFailed = "Excel couldn't save the workbook there. Nothing was overwritten.";
    /// <summary>
    /// Unlike the refusals above, this one admits a partial write, because cells may already have
    /// changed.
    /// </summary>
    public const string WriteFailed = "Excel didn't accept one of the cells, so some cells may not have been written. Please check the sheet.";
    /// <summary>
    /// For a write that went through but whose read-back differs from what was sent.
    /// </summary>
    public const string ReadBackMismatch = "I wrote the cells, but some didn't read back as expected. Please check the sheet.";
    public const string NotUnderstood = "I wrote the cells, but Excel didn't understand a formula (it shows #NAME? or #REF!). Please check the sheet.";
    public const string FormatMismatch = "I formatted the cells, but the formatting didn't read back as expected. Please check the sheet.";
    /// <summary>
    /// For cell values found changed after a formatting step.
    /// </summary>
    public const string ValuesChanged = "Some cell values changed while formatting. Please check the sheet.";
    public const string NewWorkbookUnverified = "Excel didn't show the new workbook as expected. Please check Excel.";
    public const string SaveUnverified = "The workbook was saved, but I couldn't confirm the new file. Please check it.";
    public const string ExcelFailed = "Excel reported a problem with that step.";
}
