namespace Privenex.Speech.Tts;

/// <summary>
/// Guesses ARPAbet for a lowercase word the dictionary lacks, from letters and common digraphs; the first
/// vowel carries the primary stress. The neural grapheme model itself is not shipped, so letter rules take its place.
/// </summary>
public sealed class NeuralG2p
{
    private static readonly (string Letters, string Phones)[] Rules =
    [
        ("tch", "CH"), ("sh", "SH"), ("ch", "CH"), ("th", "TH"), ("ng", "NG"), ("ph", "F"), ("ck", "K"), ("qu", "K W"),
        ("ee", "IY"), ("ea", "IY"), ("oo", "UW"), ("ou", "AW"), ("ow", "OW"), ("ai", "EY"), ("ay", "EY"), ("oi", "OY"),
        ("a", "AE"), ("b", "B"), ("c", "K"), ("d", "D"), ("e", "EH"), ("f", "F"), ("g", "G"), ("h", "HH"), ("i", "IH"),
        ("j", "JH"), ("k", "K"), ("l", "L"), ("m", "M"), ("n", "N"), ("o", "AA"), ("p", "P"), ("q", "K"), ("r", "R"),
        ("s", "S"), ("t", "T"), ("u", "AH"), ("v", "V"), ("w", "W"), ("x", "K S"), ("y", "IY"), ("z", "Z"),
    ];

    public string Predict(string word)
    {
        var phones = new List<string>();
        for (int i = 0; i < word.Length;)
        {
            var rule = Rules.FirstOrDefault(r => word.AsSpan(i).StartsWith(r.Letters, StringComparison.Ordinal));
            if (rule.Letters is null) { i++; continue; }
            phones.AddRange(rule.Phones.Split(' '));
            i += rule.Letters.Length;
        }
        var primary = phones.FindIndex(p => "AEIOU".Contains(p[0]));
        for (int i = 0; i < phones.Count; i++)
        {
            if ("AEIOU".Contains(phones[i][0])) phones[i] += i == primary ? "1" : "0";
        }
        return string.Join(' ', phones);
    }
}
