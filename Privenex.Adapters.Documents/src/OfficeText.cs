/*
 * Turns each worksheet of an xlsx workbook into a grid of strings. ReadXlsx walks the sheets,
 * Cells places each row's cells by column reference using ColumnIndex, and Text resolves shared,
 * inline and boolean values. One TextBudget is shared across all sheets, and it and the sheet and
 * row limits stop the read and set the truncated flag. Any failure except cancellation is rethrown
 * as DocumentReadException.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Privenex.Adapters.Documents;

/// <summary>Reads Office files with the Open XML SDK.</summary>
public static class OfficeText
{
    /// <summary>
    /// One unit per worksheet, in workbook order, labelled with the sheet name. Each sheet is one
    /// table from its first row to its last, cells placed by their reference with gaps as "",
    /// blank rows kept, and cell text as stored.
    /// </summary>
    public static ExtractedDocument ReadXlsx(string path, string fileName, string sha256, ReadLimits limits, CancellationToken ct)
    {
        var units = new List<DocUnit>();
        var budget = new TextBudget(limits.MaxTextChars);
        var truncated = false;
        int sheetCount;
        try
        {
            using var doc = SpreadsheetDocument.Open(path, false);
            var wb = doc.WorkbookPart ?? throw new InvalidDataException("no workbook part");
            var shared = wb.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().ToList() ?? [];
            var sheets = wb.Workbook?.Sheets?.Elements<Sheet>().ToList() ?? [];
            sheetCount = sheets.Count;
            // n is the 1-based sheet number passed to InRange and stored in DocUnit.
            for (var n = 1; n <= sheets.Count; n++)
            {
                ct.ThrowIfCancellationRequested();
                if (!limits.InRange(n)) { truncated = true; continue; }
                // This breaks rather than continues, so once MaxSheets units exist or the budget
                // is spent, no later sheet is read.
                if (units.Count >= limits.MaxSheets || budget.Exhausted) { truncated = true; break; }
                var sheet = sheets[n - 1];
                var label = sheet.Name?.Value ?? $"sheet {n}";
                // A sheet with no id, or whose part isn't a WorksheetPart, still yields a unit,
                // but with no tables.
                var part = sheet.Id?.Value is { } id ? wb.GetPartById(id) as WorksheetPart : null;
                var rows = new List<IReadOnlyList<string>>();
                var firstRow = 1;
                var next = 0u;
                foreach (var row in part?.Worksheet?.GetFirstChild<SheetData>()?.Elements<Row>() ?? [])
                {
                    // A row without RowIndex takes the number after the last placed row.
                    var index = row.RowIndex?.Value ?? next + 1;
                    // The first row fixes the table's start: index 5 gives firstRow 5 and next 4,
                    // so no blank rows are padded before it.
                    if (rows.Count == 0) { firstRow = (int)index; next = index - 1; }
                    // Rows at or before the last placed index, whether repeated or out of order,
                    // are skipped.
                    if (index <= next) continue;
                    // Rows the file leaves out are blank rows of the table.
                    while (next + 1 < index && rows.Count < limits.MaxRowsPerSheet) { rows.Add([]); next++; }
                    if (rows.Count >= limits.MaxRowsPerSheet) { truncated = true; break; }
                    var cells = Cells(row, shared);
                    // Each cell costs its length plus one, so cells "ab" and "" cost 4. A refused
                    // row is dropped, and later sheets stop through Exhausted.
                    if (!budget.Take(cells.Sum(c => c.Length + 1))) { truncated = true; break; }
                    rows.Add(cells);
                    next = index;
                }
                units.Add(new DocUnit(n, label, [],
                    rows.Count > 0 ? [new DocTable(rows, firstRow)] : []));
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // The filter lets cancellation pass through unwrapped.
            throw new DocumentReadException($"I couldn't read '{fileName}': it may be damaged, password-protected or not a real workbook.", ex);
        }
        // sheetCount counts every sheet in the workbook, including skipped ones.
        return new ExtractedDocument(fileName, "xlsx", UnitKind.Sheet, sheetCount, units, truncated, sha256);
    }

    private static List<string> Cells(Row row, List<SharedStringItem> shared)
    {
        var cells = new List<string>();
        foreach (var cell in row.Elements<Cell>())
        {
            var column = cell.CellReference?.Value is { } r ? ColumnIndex(r) : cells.Count + 1;
            // A cell at or left of one already placed is skipped. A then C gives ["a", "", "c"].
            if (column < cells.Count + 1) continue;
            while (cells.Count + 1 < column) cells.Add(string.Empty);
            cells.Add(Text(cell, shared));
        }
        while (cells.Count > 0 && cells[^1].Length == 0) cells.RemoveAt(cells.Count - 1);
        return cells;
    }

    private static string Text(Cell cell, List<SharedStringItem> shared)
    {
        var type = cell.DataType?.Value;
        if (type == CellValues.InlineString) return cell.InlineString?.InnerText ?? string.Empty;
        var value = cell.CellValue?.Text ?? string.Empty;
        if (type == CellValues.SharedString)
            return int.TryParse(value, out var i) && i >= 0 && i < shared.Count ? shared[i].Text?.Text ?? string.Concat(shared[i].Elements<Run>().Select(x => x.Text?.Text)) : string.Empty;
        if (type == CellValues.Boolean) return value == "1" ? "TRUE" : "FALSE";
        // Other types return the stored text unchanged, so a date stays a serial number.
        return value;
    }

    /// <summary>The 1-based column of a reference such as "AB12".</summary>
    private static int ColumnIndex(string reference)
    {
        var n = 0;
        foreach (var c in reference)
        {
            // Only the leading letters count. For "AB12", A gives 1 and B gives 1*26+2=28, then
            // '1' stops the loop. No leading letter gives 0, so Cells skips that cell.
            if (c is >= 'A' and <= 'Z') n = n * 26 + (c - 'A' + 1);
            else if (c is >= 'a' and <= 'z') n = n * 26 + (c - 'a' + 1);
            else break;
        }
        return n;
    }
}
