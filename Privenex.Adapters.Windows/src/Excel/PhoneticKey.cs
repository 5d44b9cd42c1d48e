using System.Text;

namespace Privenex.Adapters.Windows;

/// <summary>
/// Sound-alike keys for spoken names: letters that sound alike share a class (b/f/p/v, c/g/j/k/q/s/x/z,
/// d/t, l, m/n, r), vowels after the first sound and h/w are dropped, and repeats collapse, so
/// "budjet" and "budget" get the same key. Digits stay as they are.
/// </summary>
public static class PhoneticKey
{
    public static string Of(string text)
    {
        var sb = new StringBuilder();
        var last = '\0';
        foreach (var c in SubpathResolver.Normalize(text))
        {
            var code = c switch
            {
                'b' or 'f' or 'p' or 'v' => 'P',
                'c' or 'g' or 'j' or 'k' or 'q' or 's' or 'x' or 'z' => 'K',
                'd' or 't' => 'T',
                'l' => 'L',
                'm' or 'n' => 'N',
                'r' => 'R',
                'a' or 'e' or 'i' or 'o' or 'u' or 'y' => 'A',
                'h' or 'w' => '\0',
                _ => c,
            };
            if (code == '\0' || (code == last && !char.IsAsciiDigit(c))) continue;
            last = code;
            if (code != 'A' || sb.Length == 0) sb.Append(code);
        }
        return sb.ToString();
    }

    /// <summary>Both have a key and the keys are equal.</summary>
    public static bool SameKey(string a, string b)
    {
        var key = Of(a);
        return key.Length > 0 && key == Of(b);
    }

    /// <summary>Looser: the keys are equal or, when both have three or more sounds, one sound apart.</summary>
    public static bool SoundsAlike(string a, string b)
    {
        string ka = Of(a), kb = Of(b);
        return ka.Length > 0 && kb.Length > 0
            && (ka == kb || (ka.Length >= 3 && kb.Length >= 3 && SubpathResolver.Distance(ka, kb) <= 1));
    }
}
