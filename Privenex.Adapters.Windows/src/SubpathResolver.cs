using System.Globalization;
using System.Text;

namespace Privenex.Adapters.Windows;

/// <summary>A folder name taken to mean a close one on disk: what was asked, and what was used.</summary>
public sealed record FuzzyMatch(string Asked, string Found)
{
    /// <summary>The note added to an evidence summary; empty when nothing was guessed.</summary>
    public static string SuffixOf(FuzzyMatch? fuzzy) =>
        fuzzy is null ? string.Empty : $" (\"{fuzzy.Asked}\" taken as \"{fuzzy.Found}\")";
}

/// <summary>
/// Where a subpath led: the folder found and the root it was found under, or the segment that
/// wasn't found with the names close to it.
/// </summary>
public sealed record SubpathResult(bool Found, string Path, string? Root, FuzzyMatch? Fuzzy,
    IReadOnlyList<string> Suggestions, string Label, string? Missing = null);

/// <summary>
/// Resolves a spoken subpath ("Projects/2024") one folder at a time under a known folder: exact
/// names first, then names equal once normalised, then a single near spelling. Never leaves the
/// root: no "..", no rooted paths, and links are not followed.
/// </summary>
public static class SubpathResolver
{
    /// <summary>Lower-case letters and digits only, accents dropped: "Tax Returns" and "tax-returns" agree.</summary>
    public static string Normalize(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        }
        return sb.ToString();
    }

    /// <summary>Edit distance (insert, delete, substitute).</summary>
    public static int Distance(string a, string b)
    {
        var prev = new int[b.Length + 1];
        var cur = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) prev[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            cur[0] = i;
            for (var j = 1; j <= b.Length; j++)
                cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (prev, cur) = (cur, prev);
        }
        return prev[b.Length];
    }

    /// <summary>Resolves under the root, then under the secondary root when the first finds nothing.</summary>
    public static SubpathResult ResolveWithSecondary(string root, string? secondary, string subpath,
        IDirectoryProbe fs, string label)
    {
        var first = Resolve(root, subpath, fs, label);
        if (first.Found || string.IsNullOrEmpty(secondary) || !fs.DirectoryExists(secondary)) return first;
        var second = Resolve(secondary, subpath, fs, label);
        return second.Found ? second : first;
    }

    public static SubpathResult Resolve(string root, string subpath, IDirectoryProbe fs, string label)
    {
        var segments = subpath.Split('/', '\\').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        if (segments.Count == 0 || segments.Any(s => s is "." or "..") || Path.IsPathRooted(subpath) || subpath.Contains(':'))
            return new SubpathResult(false, root, null, null, [], label, subpath);
        var current = root;
        FuzzyMatch? fuzzy = null;
        foreach (var segment in segments)
        {
            var names = fs.ListSubdirectoryNames(current);
            var key = Normalize(segment);
            var hit = One(names.Where(n => n.Equals(segment, StringComparison.OrdinalIgnoreCase)))
                ?? (key.Length > 0 ? One(names.Where(n => Normalize(n) == key)) : null);
            if (hit is null && key.Length >= 4)
            {
                hit = One(names.Where(n => Distance(Normalize(n), key) <= (key.Length >= 8 ? 2 : 1)));
                if (hit is not null) fuzzy = new FuzzyMatch(segment, hit);
            }
            var next = hit is null ? null : Path.Combine(current, hit);
            if (next is null || fs.IsLink(next))
            {
                var suggestions = names
                    .Select(n => (Name: n, Dist: Distance(Normalize(n), key)))
                    .Where(x => x.Dist <= Math.Max(2, key.Length / 3))
                    .OrderBy(x => x.Dist).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                    .Select(x => x.Name).Take(3).ToList();
                return new SubpathResult(false, current, null, null, suggestions, label, segment);
            }
            current = next;
        }
        return new SubpathResult(true, current, root, fuzzy, [], label);
    }

    public static string NotFoundMessage(SubpathResult result)
    {
        var text = $"I couldn't find a folder named '{result.Missing}' in {result.Label}.";
        return result.Suggestions.Count == 0 ? text
            : text + " Did you mean " + string.Join(" or ", result.Suggestions.Select(s => $"'{s}'")) + "?";
    }

    private static string? One(IEnumerable<string> names)
    {
        var list = names.Take(2).ToList();
        return list.Count == 1 ? list[0] : null;
    }
}
