namespace Privenex.Adapters.Documents;

/// <summary>Bounds on what the reader materialises. A document is paginated; the caller asks for the page it wants.</summary>
public sealed record ReadLimits(
    int MaxPages = 50, int MaxSheets = 20, int MaxTextChars = 5_242_880,
    int MaxRowsPerSheet = 5_000, int? PageFrom = null, int? PageTo = null)
{
    public static ReadLimits Default { get; } = new();

    /// <summary>The smaller working set used for a search pass.</summary>
    public static ReadLimits Search { get; } = new(20, 10, 524_288, 2_000);

    /// <summary>
    /// Both bounds are inclusive, and a null bound leaves that side open, so Default accepts every
    /// page.
    /// </summary>
    public bool InRange(int page) => (PageFrom is null || page >= PageFrom) && (PageTo is null || page <= PageTo);
}
