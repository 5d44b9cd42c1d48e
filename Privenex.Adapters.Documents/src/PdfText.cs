using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;

namespace Privenex.Adapters.Documents;

/// <summary>
/// PDF reading with PdfPig: read each page's words and re-assemble lines by their vertical (y) position,
/// since content-stream order is not reading order.
/// </summary>
public static class PdfText
{
    /// <summary>
    /// A page whose text layer has fewer letters and digits than this but has a picture on it is treated as
    /// a scanned/image-only page, which the OCR backend [<see cref="IPageOcr"/>] recognises instead.
    /// </summary>
    public const int ScannedPageMaxLetters = 20;

    public static async Task<ExtractedDocument> ReadAsync(string path, string fileName, string sha256, ReadLimits limits, IPageOcr? ocr, CancellationToken ct)
    {
        var units = new List<DocUnit>();
        var budget = new TextBudget(limits.MaxTextChars);
        var truncated = false;
        var scanned = new List<int>();
        int pageCount;
        try
        {
            using var document = PdfDocument.Open(path, new ParsingOptions { UseLenientParsing = true });
            pageCount = document.NumberOfPages;
            var kept = 0;
            for (var p = 1; p <= pageCount; p++)
            {
                ct.ThrowIfCancellationRequested();
                // Out-of-range pages don't count toward MaxPages, but they still mark the result
                // truncated.
                if (!limits.InRange(p)) { truncated = true; continue; }
                // The page cap or a spent budget ends the whole loop, so later pages are never
                // visited.
                if (kept >= limits.MaxPages || budget.Exhausted) { truncated = true; break; }
                kept++;
                var page = document.GetPage(p);
                var lines = Lines(page);
                // Fewer than 20 letters and digits plus an image stores an Unreadable placeholder.
                // It is replaced after the document is closed if OCR succeeds.
                if (lines.Sum(l => l.Count(char.IsLetterOrDigit)) < ScannedPageMaxLetters && HasImage(page))
                {
                    scanned.Add(p);
                    units.Add(new DocUnit(p, $"page {p}", Array.Empty<string>(), Array.Empty<DocTable>()) { Unreadable = true });
                    continue;
                }
                var keptLines = new List<string>();
                foreach (var line in lines)
                {
                    // The +1 charges each line's separator. The first line that doesn't fit is
                    // dropped along with the rest of this page.
                    if (!budget.Take(line.Length + 1)) { truncated = true; break; }
                    keptLines.Add(line);
                }
                units.Add(new DocUnit(p, $"page {p}", keptLines, Array.Empty<DocTable>()));
            }
        }
        catch (UglyToad.PdfPig.Exceptions.PdfDocumentEncryptedException ex)
        {
            throw new DocumentReadException($"'{fileName}' is password-protected, so I can't read it.", ex);
        }
        catch (Exception ex) when (ex is not OperationCanceledException && ex is not DocumentReadException)
        {
            throw new DocumentReadException($"I couldn't read '{fileName}': it may be damaged or not a real PDF.", ex);
        }

        foreach (var p in scanned)
        {
            ct.ThrowIfCancellationRequested();
            IReadOnlyList<string>? lines = null;
            if (ocr is not null && ocr.Available)
                try { lines = await ocr.RecognizePdfPageAsync(path, p, ct).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OperationCanceledException) { lines = null; }
            var at = units.FindIndex(u => u.Number == p);
            // OCR text is charged all at once. If it doesn't fit, or OCR returned nothing, the
            // page stays an Unreadable placeholder.
            if (lines is { Count: > 0 } && budget.Take(lines.Sum(t => t.Length + 1)))
                units[at] = new DocUnit(p, $"page {p}", lines, Array.Empty<DocTable>()) { Recognised = true };
        }
        return new ExtractedDocument(fileName, "pdf", UnitKind.Page, pageCount, units, truncated, sha256);
    }

    private static bool HasImage(Page page)
    {
        // A failure while listing images counts as no image, so the page keeps its text-layer
        // result.
        try { return page.GetImages().Any(); }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Words rarely sit on exactly one baseline, so grouping is adjacency-plus-a-threshold: sort words by
    /// their baseline, and start a new row only when a word's baseline is further than half the median
    /// word height from the row's first word.
    ///
    /// Words within a row then split on a horizontal whitespace gap: a gap wider than a few letters (or one
    /// and a half median heights) marks a separate cell with " | ".
    /// </summary>
    internal static List<string> Lines(Page page)
    {
        var words = page.GetWords().Where(w => !string.IsNullOrWhiteSpace(w.Text)).ToList();
        if (words.Count == 0) return new List<string>();
        var heights = words.Select(w => Math.Max(1, w.BoundingBox.Height)).OrderBy(h => h).ToList();
        // This is the upper median: heights 8, 10, 12, 30 give index 2, so 12. Max(1, ...) keeps
        // it above zero.
        var rowHeight = heights[heights.Count / 2];
        // PDF y grows upward, so sorting by descending Bottom reads top to bottom.
        var sorted = words.OrderByDescending(w => w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left).ToList();
        var rows = new List<List<Word>>();
        foreach (var w in sorted)
        {
            var row = rows.LastOrDefault();
            // Each word is compared with the row's first word, not its last, so a drifting
            // baseline cannot chain rows together. With height 12, words join within 6 units.
            if (row is not null && Math.Abs(row[0].BoundingBox.Bottom - w.BoundingBox.Bottom) <= rowHeight * 0.5)
                row.Add(w);
            else
                rows.Add(new List<Word> { w });
        }
        var result = new List<string>(rows.Count);
        foreach (var row in rows)
        {
            row.Sort((a, b) => a.BoundingBox.Left.CompareTo(b.BoundingBox.Left));
            var sb = new StringBuilder();
            Word? prev = null;
            foreach (var w in row)
            {
                if (prev is not null)
                {
                    var averageChar = prev.BoundingBox.Width / Math.Max(1, prev.Text.Length);
                    var gap = w.BoundingBox.Left - prev.BoundingBox.Right;
                    sb.Append(gap > Math.Max(averageChar * 3, rowHeight * 1.5) ? " | " : " ");
                }
                sb.Append(w.Text);
                prev = w;
            }
            var clean = TextUtil.Clean(sb.ToString());
            if (clean.Length > 0) result.Add(clean);
        }
        return result;
    }
}
