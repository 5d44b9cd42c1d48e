using System.Text;

namespace Privenex.Adapters.Documents;

/// <summary>Text tidying shared by the readers and the comparison.</summary>
public static class TextUtil
{
    /// <summary>
    /// One assembled line, tidied: runs of white space become one space, the ends are trimmed, and
    /// control, zero-width and lone surrogate characters are dropped. The " | " cell markers stay.
    /// </summary>
    public static string Clean(string text)
    {
        var sb = new StringBuilder(text.Length);
        var space = false;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (char.IsWhiteSpace(c)) { space = sb.Length > 0; continue; }
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                if (space) sb.Append(' ');
                sb.Append(c).Append(text[++i]);
                space = false;
                continue;
            }
            if (char.IsControl(c) || char.IsSurrogate(c) || c is '\u200B' or '\u200C' or '\u200D' or '\u2060' or '\uFEFF')
                continue;
            if (space) sb.Append(' ');
            sb.Append(c);
            space = false;
        }
        return sb.ToString();
    }

    /// <summary>The form names and keys are matched in: cleaned and lower-cased.</summary>
    public static string Squash(string text) => Clean(text).ToLowerInvariant();
}
