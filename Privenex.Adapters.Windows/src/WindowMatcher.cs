using System.Text.RegularExpressions;

namespace Privenex.Adapters.Windows;

/// <summary>Matching spoken words against a window's or an app's name (pure).</summary>
public static class WindowMatcher
{
    /// <summary>Lower-case words of letters and digits; everything else separates them.</summary>
    public static IReadOnlyList<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value).ToList();

    /// <summary>
    /// How well every spoken word matches the window's title or process name: 5 when each is a
    /// whole word of it (or the words run together form one), 3 when each is at least part of one,
    /// 1 when some are only a typo away; 0 when any word doesn't match.
    /// </summary>
    public static int Score(IReadOnlyList<string> words, UserWindow window)
    {
        if (words.Count == 0) return 0;
        var names = Words(window.Title).Concat(Words(window.ProcessName)).ToList();
        if (names.Count == 0) return 0;
        var joined = string.Concat(Words(window.Title));
        if (joined.Length > 0 && string.Concat(words) == joined) return 5;
        var score = 5;
        foreach (var w in words)
        {
            var tier = names.Contains(w) ? 5
                : w.Length >= 3 && names.Any(n => n.Contains(w, StringComparison.Ordinal)) ? 3
                : w.Length >= 4 && names.Any(n => SubpathResolver.Distance(n, w) <= 1) ? 1
                : 0;
            if (tier == 0) return 0;
            score = Math.Min(score, tier);
        }
        return score;
    }
}
