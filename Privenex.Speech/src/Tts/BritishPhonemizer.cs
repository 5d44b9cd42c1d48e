namespace Privenex.Speech.Tts;

/// <summary>
/// ARPAbet (stress digits 0/1/2) to British Misaki IPA: stress marks before the vowel, non-rhotic R,
/// the LOT vowel ɒ where CMU's AA is spelled with an o.
/// </summary>
public static class BritishPhonemizer
{
    private static readonly Dictionary<string, string> Consonants = new(StringComparer.Ordinal)
    {
        ["B"] = "b", ["CH"] = "ʧ", ["D"] = "d", ["DH"] = "ð", ["F"] = "f", ["G"] = "ɡ", ["HH"] = "h", ["JH"] = "ʤ",
        ["K"] = "k", ["L"] = "l", ["M"] = "m", ["N"] = "n", ["NG"] = "ŋ", ["P"] = "p", ["R"] = "ɹ", ["S"] = "s",
        ["SH"] = "ʃ", ["T"] = "t", ["TH"] = "θ", ["V"] = "v", ["W"] = "w", ["Y"] = "j", ["Z"] = "z", ["ZH"] = "ʒ",
    };

    private static readonly Dictionary<string, string> Vowels = new(StringComparer.Ordinal)
    {
        ["AA"] = "ɑː", ["AE"] = "a", ["AH"] = "ʌ", ["AO"] = "ɔː", ["AW"] = "W", ["AY"] = "I", ["EH"] = "ɛ", ["ER"] = "ɜː",
        ["EY"] = "A", ["IH"] = "ɪ", ["IY"] = "i", ["OW"] = "Q", ["OY"] = "Y", ["UH"] = "ʊ", ["UW"] = "uː",
    };

    /// <summary>Vowel + R with no vowel after it: the R is silent and the vowel becomes its British r-coloured form.</summary>
    private static readonly Dictionary<string, string> BeforeR = new(StringComparer.Ordinal)
    {
        ["AA"] = "ɑː", ["AO"] = "ɔː", ["EH"] = "ɛə", ["IH"] = "ɪə", ["IY"] = "ɪə", ["UH"] = "ʊə", ["ER"] = "ɜː",
    };

    public static string Convert(string phones, string word)
    {
        var items = phones.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < items.Length; i++)
        {
            var p = items[i];
            var stress = char.IsAsciiDigit(p[^1]) ? p[^1] : '\0';
            var core = stress == '\0' ? p : p[..^1];
            if (!Vowels.TryGetValue(core, out var vowel))
            {
                if (core == "R" && i > 0 && IsVowel(items[i - 1]) && (i + 1 == items.Length || !IsVowel(items[i + 1]))) continue;
                sb.Append(Consonants.GetValueOrDefault(core, string.Empty));
                continue;
            }
            var rColoured = i + 1 < items.Length && items[i + 1] == "R" && (i + 2 == items.Length || !IsVowel(items[i + 2]));
            if (rColoured && BeforeR.TryGetValue(core, out var coloured)) vowel = coloured;
            else if (stress == '0') vowel = core is "AH" or "ER" ? "ə" : core is "IY" ? "i" : vowel;
            else if (core == "AA" && word.Contains('o', StringComparison.Ordinal)) vowel = "ɒ";
            sb.Append(stress switch { '1' => "ˈ", '2' => "ˌ", _ => "" }).Append(vowel);
        }
        return sb.ToString();
    }

    private static bool IsVowel(string phone) => char.IsAsciiDigit(phone[^1]);
}
