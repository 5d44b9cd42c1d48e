using System.Text;
using System.Text.RegularExpressions;

namespace Privenex.Speech.Tts;

/// <summary>Folds typographic characters to the forms the G2P tokenizer knows and collapses whitespace.</summary>
public static partial class TextNormalizer
{
    public static string Normalize(string text)
    {
        var folded = text.Normalize(NormalizationForm.FormKC)
            .Replace('\u2018', '\'').Replace('\u2019', '\'')
            .Replace('\u201C', '"').Replace('\u201D', '"')
            .Replace('\u2013', '—').Replace("...", "…");
        return Whitespace().Replace(folded, " ").Trim();
    }

    [GeneratedRegex(@"\s+")]
    private static partial Regex Whitespace();
}
