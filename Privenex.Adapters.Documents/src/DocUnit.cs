namespace Privenex.Adapters.Documents;

/// <summary>One addressable unit of a document — a PDF page, an Office sheet, a slide or section.</summary>
public sealed record DocUnit(int Number, string Label, IReadOnlyList<string> Lines, IReadOnlyList<DocTable> Tables)
{
    /// <summary>True when the unit is part of the document but nothing could be read from it.</summary>
    public bool Unreadable { get; init; }

    public bool Recognised { get; init; }

    /// <summary>
    /// Each table cell counts its length plus 3 for a separator, so row ["ab","c"] counts 9.
    /// </summary>
    public int CharCount => Lines.Sum(l => l.Length) + Tables.Sum(t => t.Rows.Sum(r => r.Sum(c => c.Length + 3)));
}
