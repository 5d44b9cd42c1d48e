/*
 * Renders one page of a PDF to a bitmap with the Windows PDF API, runs the built-in Windows OCR
 * engine over it and returns the recognized lines as text. The engine is created on first use and
 * then shared by every later call. If no engine can be made, Available is false and recognition
 * returns null. Each OCR line's words are joined left to right, and a wide gap becomes a " | "
 * cell break.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Privenex.Adapters.Documents;

/// <summary>
/// Built-in Windows OCR (<c>Windows.Media.Ocr</c>): needs no install. Rasterisation is <c>Windows.Data.Pdf</c>
/// in-proc at a fixed 2000px render width (capped by the engine's maximum image dimension).
/// </summary>
public sealed class WindowsPageOcr : IPageOcr
{
    public const uint RenderWidth = 2000;
    /// <summary>
    /// The default Lazy is thread-safe, so CreateEngine runs at most once even under concurrent
    /// calls.
    /// </summary>
    private readonly Lazy<OcrEngine?> _engine = new(CreateEngine);
    public bool Available => _engine.Value is not null;

    private static OcrEngine? CreateEngine()
    {
        try
        {
            // Prefers the user's profile languages and falls back to en-US only if that language
            // is supported; an exception here becomes null as well.
            return OcrEngine.TryCreateFromUserProfileLanguages()
                ?? (OcrEngine.IsLanguageSupported(new Language("en-US"))
                    ? OcrEngine.TryCreateFromLanguage(new Language("en-US"))
                    : null);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<IReadOnlyList<string>?> RecognizePdfPageAsync(string path, int pageNumber, CancellationToken cancellationToken)
    {
        var engine = _engine.Value;
        if (engine is null) return null;
        // The share flags let the file open even while another handle has it open for writing or
        // deletion.
        await using var input = File.Open(Path.GetFullPath(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var ras = input.AsRandomAccessStream();
        var document = await PdfDocument.LoadFromStreamAsync(ras).AsTask(cancellationToken).ConfigureAwait(false);
        // Callers pass a 1-based page number, but Windows pages are 0-based; an out-of-range
        // number returns null rather than throwing.
        if (pageNumber < 1 || pageNumber > (int)document.PageCount) return null;
        using var page = document.GetPage((uint)(pageNumber - 1));
        using var stream = new InMemoryRandomAccessStream();
        // Uses 2000 unless the engine's maximum dimension is smaller; a reported maximum of zero
        // still gives width 1.
        var width = Math.Min(RenderWidth, Math.Max(1u, OcrEngine.MaxImageDimension));
        await page.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = width }).AsTask(cancellationToken).ConfigureAwait(false);
        var decoder = await BitmapDecoder.CreateAsync(stream).AsTask(cancellationToken).ConfigureAwait(false);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied).AsTask(cancellationToken).ConfigureAwait(false);
        var result = await engine.RecognizeAsync(bitmap).AsTask(cancellationToken).ConfigureAwait(false);
        // Lines that clean to nothing are dropped, so a blank page yields an empty list, not null.
        return result.Lines.Select(LineText).Where(l => l.Length > 0).ToList();
    }

    /// <summary>
    /// Words are ordered by left edge; a gap wider than a few letters (or one and a half line heights)
    /// is a separate cell, marked with " | ", otherwise a single space.
    /// </summary>
    private static string LineText(OcrLine line)
    {
        var words = line.Words.OrderBy(w => w.BoundingRect.X).ToList();
        var sb = new StringBuilder();
        OcrWord? previous = null;
        foreach (var word in words)
        {
            if (previous is not null)
            {
                // Example: the previous word is 60 wide with 4 letters, so a letter is about 15
                // wide. If the word is 20 high, the threshold is max(45, 30) = 45, so a gap of 50
                // gives " | ".
                var averageChar = previous.BoundingRect.Width / Math.Max(1, previous.Text.Length);
                var gap = word.BoundingRect.X - (previous.BoundingRect.X + previous.BoundingRect.Width);
                sb.Append(gap > Math.Max(averageChar * 3, previous.BoundingRect.Height * 1.5) ? " | " : " ");
            }
            sb.Append(word.Text);
            previous = word;
        }
        return TextUtil.Clean(sb.ToString());
    }
}
