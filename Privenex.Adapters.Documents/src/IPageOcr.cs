using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Privenex.Adapters.Documents;

/// <summary>The kind of unit a document is divided into.</summary>
public enum UnitKind { Page, Sheet, Slide, Section }

/// <summary>
/// An optical-character-recognition backend for PDF pages that have no usable text layer.
/// </summary>
public interface IPageOcr
{
    /// <summary>Whether this machine has a working recognizer at all.</summary>
    bool Available { get; }
    /// <summary>Rasterize 1-based page [<paramref name="pageNumber"/>] of the PDF at <paramref name="path"/> and recognize its text, one line per element. Returns null if the page can't be rendered or recognized.</summary>
    Task<IReadOnlyList<string>?> RecognizePdfPageAsync(string path, int pageNumber, CancellationToken cancellationToken);
}
