/*
 * Renders an output table as an xlsx workbook and an output note as a docx or plain-text file,
 * building each package in memory and returning its bytes. SheetWriter.Build defines a stylesheet
 * whose cell format indices AddSheet and MakeRow refer to by number. It then adds a data sheet
 * and, when there is a title or any notes, a second one-column notes sheet. Each writer's
 * ReadBackHash reopens a written file and hashes its content, and NoteWriter.ExpectedHash hashes
 * the in-memory note the same way for comparison.
 */
using System.Globalization;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Privenex.Adapters.Documents;

/// Builds the output workbook through the Open XML SDK: bold header row,
/// frozen header row, sized columns.
public static class SheetWriter
{
    public static byte[] Build(OutputTable table, string sheetName)
    {
        using var stream = new MemoryStream();
        // The inner using disposes the document before ToArray runs, which writes the package into
        // the stream; reading the stream inside the block would give incomplete bytes.
        using (var doc = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var wb = doc.AddWorkbookPart();
            wb.Workbook = new Workbook();

            var stylesPart = wb.AddNewPart<WorkbookStylesPart>();
            // The two leading fills are the reserved entries spreadsheet applications expect. Cell
            // formats 1 (bold) and 2 (wrapped, top-aligned) are the styleIndex values AddSheet
            // passes to MakeRow, so their positions must stay fixed.
            stylesPart.Stylesheet = new Stylesheet(
                new Fonts(new Font(), new Font(new Bold())) { Count = 2 },
                new Fills(new Fill(new PatternFill { PatternType = PatternValues.None }),
                        new Fill(new PatternFill { PatternType = PatternValues.Gray125 })) { Count = 2 },
                new Borders(new Border()) { Count = 1 },
                new CellFormats(
                    new CellFormat(),
                    new CellFormat { FontId = 1, ApplyFont = true },                            // 1: header
                    new CellFormat(new Alignment { WrapText = true, Vertical = VerticalAlignmentValues.Top })
                    { ApplyAlignment = true }) { Count = 3 });                                  // 2: wrapped body

            var sheets = wb.Workbook.AppendChild(new Sheets());
            AddSheet(wb, sheets, 1, sheetName, table.Columns, table.Rows, freezeHeader: true);

            // The notes sheet is added only when there is a title or a note, and it always ends
            // with the fixed closing line.
            if (table.Notes.Count > 0 || !string.IsNullOrEmpty(table.Title))
            {
                var notes = new List<IReadOnlyList<string>>();
                if (!string.IsNullOrEmpty(table.Title)) notes.Add(new[] { table.Title });
                notes.AddRange(table.Notes.Select(n => (IReadOnlyList<string>)new[] { n }));
                notes.Add(new[] { "Written by PRIVENEX. Please check values against the source documents." });
                // Sheet names must be unique within a workbook, so when the data sheet is itself
                // named Notes in any case, the second sheet is named About instead.
                AddSheet(wb, sheets, 2,
                    sheetName.Equals("Notes", StringComparison.OrdinalIgnoreCase) ? "About" : "Notes",
                    new[] { "Notes" }, notes, freezeHeader: false);
            }
            wb.Workbook.Save();
        }
        return stream.ToArray();
    }

    private static void AddSheet(WorkbookPart wb, Sheets sheets, uint id, string name,
        IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyList<string>> rows, bool freezeHeader)
    {
        var part = wb.AddNewPart<WorksheetPart>();
        var sheetData = new SheetData();
        // The header is row 1, so body row rows[r] becomes sheet row r + 2.
        sheetData.Append(MakeRow(1, columns, styleIndex: 1));                       // bold header
        for (int r = 0; r < rows.Count; r++)
            sheetData.Append(MakeRow((uint)(r + 2), rows[r], styleIndex: 2));       // wrapped body

        // Width by content length, clamped.
        var cols = new Columns();
        for (int c = 0; c < columns.Count; c++)
        {
            // Width is the longest of the header and the column's cell texts; rows too short for
            // column c count as 0, and DefaultIfEmpty keeps Max from throwing when there are no
            // rows. For example, a 70-character value gives 72, clamped to 60, and header "ID"
            // with one-character values gives 4, raised to 8.
            int width = Math.Max(columns[c].Length,
                rows.Select(r => c < r.Count ? r[c].Length : 0).DefaultIfEmpty(0).Max());
            cols.Append(new Column
            {
                Min = (uint)c + 1, Max = (uint)c + 1,
                Width = Math.Clamp(width + 2, 8, 60), CustomWidth = true
            });
        }

        var worksheet = new Worksheet();
        // The frozen pane keeps row 1 visible while scrolling, with A2 as the top-left cell of the
        // scrolling area.
        if (freezeHeader)
            worksheet.Append(new SheetViews(new SheetView(
                new Pane { VerticalSplit = 1, TopLeftCell = "A2", ActivePane = PaneValues.BottomLeft,
                           State = PaneStateValues.Frozen })
            { WorkbookViewId = 0 }));
        // The order SheetViews, Columns, SheetData follows the worksheet schema order; appending
        // them differently yields a file spreadsheet apps reject.
        worksheet.Append(cols);
        worksheet.Append(sheetData);
        part.Worksheet = worksheet;

        sheets.Append(new Sheet
        {
            Id = wb.GetIdOfPart(part), SheetId = id, Name = name
        });
    }

    private static Row MakeRow(uint index, IReadOnlyList<string> values, uint styleIndex)
    {
        var row = new Row { RowIndex = index };
        for (int i = 0; i < values.Count; i++)
        {
            // Empty values produce no cell at all. References come from the position i, so later
            // cells still land in the right column.
            if (values[i].Length == 0) continue;
            row.Append(new Cell
            {
                CellReference = ColumnName(i + 1) + index.ToString(CultureInfo.InvariantCulture),
                DataType = CellValues.InlineString,       // cells as text: no formulas, no type guesses
                StyleIndex = styleIndex,
                InlineString = new InlineString(new Text(values[i])
                { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve })
            });
        }
        return row;
    }

    /// Excel column naming: 1 -> A ... 27 -> AA.
    public static string ColumnName(int n)
    {
        string name = string.Empty;
        // Bijective base 26: for n = 28, r = 1 gives 'B' and n becomes 1, then r = 0 gives 'A', so
        // the result is "AB". Zero or a negative n returns an empty string.
        while (n > 0) { int r = (n - 1) % 26; name = (char)('A' + r) + name; n = (n - 1) / 26; }
        return name;
    }

    /// Reads the first sheet back with our own reader and hashes it.
    public static string ReadBackHash(string path)
    {
        var workbook = OfficeText.ReadXlsx(path, Path.GetFileName(path), string.Empty,
            ReadLimits.Default with { MaxRowsPerSheet = 100_000 }, CancellationToken.None);
        // Only the first sheet is read, with its tables' rows flattened into one list. The first
        // row is hashed as the header, and an empty sheet yields an empty string.
        var table = workbook.Units.Count > 0
            ? workbook.Units[0].Tables.SelectMany(t => t.Rows).ToList()
            : new List<IReadOnlyList<string>>();
        return table.Count == 0 ? string.Empty
            : Hashing.Table(table[0], table.Skip(1).ToList());
    }
}

/// Note document: title, then headed sections; as Word document or plain text.
public static class NoteWriter
{
    public static byte[] Build(OutputNote note, bool docx)
    {
        // Converting CRLF to LF first keeps existing CRLFs from becoming CR CR LF. Then every line
        // ends in CRLF, encoded as UTF-8 without a BOM.
        if (!docx)
            return new UTF8Encoding(false).GetBytes(note.PlainText().Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\n", "\r\n", StringComparison.Ordinal));

        using var stream = new MemoryStream();
        using (var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(
                   stream, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            var body = new DocumentFormat.OpenXml.Wordprocessing.Body();
            // Half-points: 36 is 18 pt for the title, 28 is 14 pt for headings and 22 is 11 pt for
            // lines. A section with an empty heading adds only its lines.
            body.Append(Paragraph(note.Title, 36, bold: true));          // sizes in half-points
            foreach (var (heading, lines) in note.Sections)
            {
                if (!string.IsNullOrEmpty(heading)) body.Append(Paragraph(heading, 28, bold: true));
                foreach (string line in lines) body.Append(Paragraph(line, 22, bold: false));
            }
            main.Document = new DocumentFormat.OpenXml.Wordprocessing.Document(body);
            main.Document.Save();
        }
        return stream.ToArray();
    }

    private static DocumentFormat.OpenXml.Wordprocessing.Paragraph Paragraph(string text, int halfPoints, bool bold)
    {
        var run = new DocumentFormat.OpenXml.Wordprocessing.RunProperties(
            new DocumentFormat.OpenXml.Wordprocessing.FontSize { Val = halfPoints.ToString(CultureInfo.InvariantCulture) });
        // Bold is put before FontSize because the run-properties schema requires that order.
        if (bold) run.PrependChild(new DocumentFormat.OpenXml.Wordprocessing.Bold());
        return new DocumentFormat.OpenXml.Wordprocessing.Paragraph(
            new DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties(
                new DocumentFormat.OpenXml.Wordprocessing.SpacingBetweenLines { After = bold ? "120" : "160" }),
            new DocumentFormat.OpenXml.Wordprocessing.Run(run,
                new DocumentFormat.OpenXml.Wordprocessing.Text(text)
                { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }));
    }

    public static string ReadBackHash(string path)
    {
        // The .txt extension alone picks text hashing; any other path is opened as a Word
        // document.
        if (path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
            return Hashing.Text(File.ReadAllText(path, Encoding.UTF8));
        using var doc = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(path, isEditable: false);
        // Only paragraphs directly under the body are collected, each as its InnerText. A missing
        // part or body gives an empty list.
        var paragraphs = doc.MainDocumentPart?.Document?.Body?
            .Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()
            .Select(p => p.InnerText).ToList() ?? new List<string>();
        return Hashing.Blocks(paragraphs);
    }

    /// <summary>
    /// The docx branch hashes the note's blocks and the text branch its plain text, the same two
    /// hash kinds ReadBackHash uses for each format.
    /// </summary>
    public static string ExpectedHash(OutputNote note, bool docx)
        => docx ? Hashing.Blocks(note.Blocks()) : Hashing.Text(note.PlainText());
}
