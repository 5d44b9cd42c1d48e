using DesktopStandIn;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Extensions.Logging;
using Privenex.Adapters.Documents;
using Privenex.Adapters.Office;
using Privenex.Adapters.Windows;
using Privenex.Adapters.Windows.Excel;
using Privenex.Broker.Sdk;
using Xlsx = DocumentFormat.OpenXml.Spreadsheet;

namespace Privenex.Broker;

/// <summary>
/// Every adapter of the repo, built on Windows itself or, with the mock flag, on the stand-in
/// desktop and in-memory Excel; and the session liveness check that goes with them. Off Windows
/// without the mock flag there is no desktop to drive, so no adapter is registered.
/// </summary>
public static class BrokerAdapters
{
    public static (IReadOnlyList<IAdapter> Adapters, Func<SessionHandle, bool> IsAlive) Create(
        BrokerOptions options, ILoggerFactory logs, TimeProvider time)
    {
        if (options.Mock)
        {
            var desktop = new StandInDesktop(options.DesktopRoot ?? BrokerOptions.DefaultDesktopRoot);
            // Windows appear at once on the stand-in, so a short wait is plenty.
            var wait = TimeSpan.FromSeconds(2);
            var excel = new InMemoryExcel();
            excel.SaveWriter = (path, book) => SaveXlsx(excel, book, path);
            return ([
                new AppWindowAdapter(ui: desktop, wait: wait, logger: logs.CreateLogger<AppWindowAdapter>(),
                    arrange: desktop, calculator: desktop),
                new EdgeAdapter(ui: desktop, wait: wait, logger: logs.CreateLogger<EdgeAdapter>(), arrange: desktop),
                new ExplorerAdapter(ui: desktop, wait: wait, logger: logs.CreateLogger<ExplorerAdapter>(), arrange: desktop),
                new FileOpenAdapter(ui: desktop, wait: wait, logger: logs.CreateLogger<FileOpenAdapter>(), folders: desktop,
                    arrange: desktop),
                new ScreenCaptureAdapter(capture: desktop, ui: desktop, folders: desktop, time: time,
                    logger: logs.CreateLogger<ScreenCaptureAdapter>()),
                new ExcelAdapter(host: excel, folders: desktop, fs: new FileSystemProbe(),
                    logger: logs.CreateLogger<ExcelAdapter>()),
                // No OCR on the stand-in: scanned pages stay unreadable.
                new DocumentsAdapter(folders: desktop, logger: logs.CreateLogger<DocumentsAdapter>()),
            ], WindowLiveness.Using(desktop.IsWindow));
        }

        if (!OperatingSystem.IsWindows())
        {
            return ([], WindowLiveness.IsAlive);
        }

        var ui = new Win32DesktopUi();
        return ([
            new AppWindowAdapter(ui: ui, logger: logs.CreateLogger<AppWindowAdapter>()),
            new EdgeAdapter(ui: ui, logger: logs.CreateLogger<EdgeAdapter>()),
            new ExplorerAdapter(ui: ui, logger: logs.CreateLogger<ExplorerAdapter>()),
            new FileOpenAdapter(ui: ui, logger: logs.CreateLogger<FileOpenAdapter>()),
            new ScreenCaptureAdapter(ui: ui, time: time, logger: logs.CreateLogger<ScreenCaptureAdapter>()),
            new ExcelAdapter(logger: logs.CreateLogger<ExcelAdapter>()),
            new DocumentsAdapter(ocr: new WindowsPageOcr(), logger: logs.CreateLogger<DocumentsAdapter>()),
        ], WindowLiveness.Using(ui.IsWindow));
    }

    /// <summary>
    /// The in-memory Excel's "Save a Copy As": the book being saved as a real .xlsx, each sheet by name
    /// and each cell at its address, a formula with the value that the in-memory Excel computes for it.
    /// </summary>
    private static void SaveXlsx(InMemoryExcel excel, InMemoryExcel.Book book, string path)
    {
        using var app = excel.Attach()!;
        using var view = app.Workbook(book.Name)!;
        using var doc = SpreadsheetDocument.Create(path, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
        var part = doc.AddWorkbookPart();
        var sheets = new Xlsx.Sheets();
        part.Workbook = new Xlsx.Workbook(sheets);
        foreach (var sheet in book.Sheets)
        {
            using var read = view.Sheet(sheet.Name)!;
            var data = new Xlsx.SheetData();
            foreach (var row in sheet.Cells.Keys.GroupBy(a => a.Row).OrderBy(r => r.Key))
            {
                data.Append(new Xlsx.Row(row.OrderBy(a => a.Column)
                    .Select(a => XlsxCell(a, read.Read(RangeAddress.Of(a))[0, 0]))) { RowIndex = (uint)row.Key });
            }

            var sheetPart = part.AddNewPart<WorksheetPart>();
            sheetPart.Worksheet = new Xlsx.Worksheet(data);
            sheets.Append(new Xlsx.Sheet { Id = part.GetIdOfPart(sheetPart), SheetId = (uint)sheets.Count() + 1, Name = sheet.Name });
        }
    }

    private static Xlsx.Cell XlsxCell(CellAddress address, ExcelCell cell)
    {
        var value = cell.Value;
        var result = new Xlsx.Cell { CellReference = address.ToString() };
        if (cell.Formula is not null)
        {
            result.CellFormula = new Xlsx.CellFormula(cell.Formula.TrimStart('='));
            if (value.Text == InMemoryExcel.NotEvaluated)
            {
                return result; // a formula the in-memory Excel can't compute: Excel computes it on open
            }
        }

        if (value.Kind == ExcelValueKind.Text && cell.Formula is null)
        {
            result.DataType = Xlsx.CellValues.InlineString;
            result.InlineString = new Xlsx.InlineString(new Xlsx.Text(value.Display));
            return result;
        }

        result.DataType = value.Kind switch
        {
            ExcelValueKind.Number => null,
            ExcelValueKind.Boolean => Xlsx.CellValues.Boolean,
            ExcelValueKind.Error => Xlsx.CellValues.Error,
            _ => Xlsx.CellValues.String,
        };
        result.CellValue = value.Kind == ExcelValueKind.Boolean
            ? new Xlsx.CellValue(value.Bool is true ? "1" : "0")
            : new Xlsx.CellValue(value.Display);
        return result;
    }
}
