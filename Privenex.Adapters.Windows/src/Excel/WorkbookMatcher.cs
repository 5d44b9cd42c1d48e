namespace Privenex.Adapters.Windows.Excel;

/// <summary>
/// Resolves a spoken workbook name ("the budget spreadsheet") against the names of workbooks
/// already open in Excel — a pure function, so the matching is deterministic and unit-testable with
/// no Excel dependency.
///
/// Lookup reuses the same precedence-ordered, normalised matching as the rest of the desktop surface
/// (<see cref="SubpathResolver"/> forgiveness and <see cref="PhoneticKey"/> soundalikes), but with one
/// deliberate difference: a lookup must resolve to EXACTLY one workbook and never guess. Where several
/// workbooks share no distinguishing spoken word, the result is ambiguous — the kernel then asks the
/// user to say which one.
/// </summary>
public static class WorkbookMatcher
{
    /// <summary>
    /// Words dropped before matching: filler words a speaker adds around a name ("open the budget
    /// spreadsheet", "switch to my blank workbook") but that the workbook title never contains.
    /// </summary>
    private static readonly HashSet<string> Filler = new(StringComparer.Ordinal)
    {
        "the", "my", "a", "an", "workbook", "spreadsheet", "excel", "file",
        "called", "named", "open", "one", "that", "this",
    };

    /// <summary>Extensions stripped when a workbook title is matched against a spoken name.</summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".xlsx", ".xlsm", ".xlsb", ".xls", ".csv", ".xltx",
    };

    /// <summary>
    /// The outcome of matching a spoken name against the open workbooks.
    /// <paramref name="Name"/> is the single resolved workbook title, or null when nothing matched or
    /// the match was ambiguous; <paramref name="Ambiguous"/> tells the kernel which of the two cases
    /// it is so it can ask the user to say which workbook they meant.
    /// </summary>
    public sealed record Result(string? Name, bool Ambiguous);

    /// <summary>
    /// The forgiveness key of a workbook title once its extension is dropped — "budget.xlsx" matches
    /// a spoken "budget", where the per-character comparison would choke on the extension.
    /// </summary>
    public static string Stem(string name)
    {
        // Only the listed spreadsheet extensions are dropped; "notes.txt" keeps ".txt" and
        // "report.v2" keeps ".v2", since Path.GetExtension returns whatever follows the last dot.
        var ext = Path.GetExtension(name);
        return ext.Length > 0 && Extensions.Contains(ext) ? name[..^ext.Length] : name;
    }

    /// <summary>
    /// Match <paramref name="spoken"/> against the currently open <paramref name="names"/>, in
    /// precedence order, stopping at the first tier that produces candidates:
    /// <list type="number">
    /// <item>an exact (case-insensitive) title match, with or without the extension;</item>
    /// <item>an exact stem match — "budget" against "budget.xlsx";</item>
    /// <item>every significant spoken word beginning a normalised word of the title;</item>
    /// <item>the stem starting with the spoken phrase, or containing it when the phrase is long enough;</item>
    /// <item>a stem close in spelling to the spoken phrase — near misses only, never fuzz past two edits;</item>
    /// <item>the stem, or every significant spoken word, keyed alike to the title — "budjet" finds "Budget.xlsx";</item>
    /// <item>the stem sounding alike to the spoken phrase.</item>
    /// </list>
    /// Exactly one hit resolves; two or more at any tier are ambiguous (no guessing between them);
    /// no hit anywhere returns no name.
    /// </summary>
    public static Result Match(string spoken, IReadOnlyList<string> names)
    {
        var words = WindowMatcher.Words(spoken).Where(w => !Filler.Contains(w)).ToList();
        // If every spoken word is filler ("open the spreadsheet"), keep them all rather than match
        // on nothing, so a workbook actually titled "Spreadsheet" can still be found.
        if (words.Count == 0) words = WindowMatcher.Words(spoken).ToList();

        var q = SubpathResolver.Normalize(string.Concat(words));
        // An empty normalised phrase would be a prefix of every title in tier 4 and the exact key
        // of any title that normalises to empty, so stop here with no name and no ambiguity.
        if (q.Length == 0) return new Result(null, false);

        // Tier 1 compares the raw utterance, filler included, so a title spoken word for word
        // ("The Budget") wins before the filler-stripped tiers run.
        var trimmed = spoken.Trim();

        // Keyed once: the full title, its extension-less stem, and the stem's normalised words.
        var keyed = names
            .Select(n => (Name: n, Key: SubpathResolver.Normalize(Stem(n)), NWords: WindowMatcher.Words(Stem(n))))
            .ToList();

        // Returns titles, not keys, so the result names the workbook exactly as Excel reported it.
        IReadOnlyList<string> Hits(Func<(string Name, string Key, IReadOnlyList<string> NWords), bool> predicate)
            => keyed.Where(predicate).Select(x => x.Name).ToList();

        // Each tier lists every workbook it considers a hit; the first tier with any hit decides —
        // exactly one resolves, two or more is ambiguous, none falls through to the next tier.
        Func<IReadOnlyList<string>>[] tiers =
        [
            // 1. Exact, case-insensitive — the title as Excel reports it, with or without the extension.
            () => Hits(x => x.Name.Equals(trimmed, StringComparison.OrdinalIgnoreCase)
                   || Stem(x.Name).Equals(trimmed, StringComparison.OrdinalIgnoreCase)),
            // 2. Exact stem — the speaker dropped the extension.
            () => Hits(x => x.Key == q),
            // 3. Every significant spoken word begins a normalised word of the title.
            () => Hits(x => words.All(w => x.NWords.Any(nw => nw.StartsWith(w, StringComparison.Ordinal)))),
            // 4. The title starts with the phrase, or holds it anywhere once the phrase is long enough.
            () => q.Length >= 3
                ? Hits(x => x.Key.StartsWith(q, StringComparison.Ordinal)
                   || (q.Length >= 4 && x.Key.Contains(q, StringComparison.Ordinal)))
                : new List<string>(),
            // 5. Near miss on spelling: the whole stem close to the whole phrase.
            () => q.Length >= 4
                ? Hits(x => x.Key.Length >= 4 && SubpathResolver.Distance(x.Key, q) <= (q.Length >= 8 ? 2 : 1))
                : new List<string>(),
            // 6. Keyed alike, by name or word by word — "budjet" → "Budget.xlsx".
            () => Hits(x => PhoneticKey.SameKey(x.Key, q)
                   || words.All(w => x.NWords.Any(nw => PhoneticKey.SameKey(nw, w)))),
            // 7. The whole stem sounds like the whole phrase.
            () => Hits(x => PhoneticKey.SoundsAlike(x.Key, q)),
        ];

        // Tiers run lazily and in order, so a looser tier never runs once a stricter one has hits;
        // a looser tier cannot rescue an ambiguous stricter one.
        foreach (var tier in tiers)
        {
            // Distinct by exact title, so the same workbook listed twice counts as one hit; two
            // titles that differ only in case stay separate and make the tier ambiguous.
            var hits = tier().Distinct(StringComparer.Ordinal).ToList();
            if (hits.Count == 1) return new Result(hits[0], Ambiguous: false);
            // Two or more hits stop the search instead of falling through, so the kernel asks the
            // user rather than picking one.
            if (hits.Count > 1) return new Result(null, Ambiguous: true);
        }

        // Reached only when every tier came back empty, which is "nothing matched" rather than
        // "ambiguous".
        return new Result(null, false);
    }
}
