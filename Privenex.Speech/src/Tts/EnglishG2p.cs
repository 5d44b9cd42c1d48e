using System.Collections.Frozen;
using System.Text;
using System.Text.RegularExpressions;

namespace Privenex.Speech.Tts;

// Converts English text to British IPA without shelling out to espeak-ng.
// Resolution order, per word, lowercased:
//
//   1. Acronym-shaped tokens are spelled by letter name.
//   2. Function/common words — articles, pronouns, conjunctions and the
//      few high-frequency words whose dictionary entry is the accented/slow
//      form ("because" is bɪkˈɒz) — hand-fixed IPA in British usage.
//   3. CMU dictionary, with possessive and plural decomposition.
//   4. Compound decomposition — joins whose constituents are both known
//      ("workflow" -> "work"+"flow").
//   5. The neural grapheme model for anything still unknown that is made
//      of plain lowercase letters.
//   6. Letter-name spelling, the degraded floor for unpronounceable tokens.
//
// Punctuation handling mirrors what Kokoro's vocabulary allows: only
// . , ! ? ; : — … " ( ) survive tokenization, everything else is dropped,
// and each mark stays a separate item so it never fuses into a word.
public sealed partial class EnglishG2p
{
    private readonly CmuLexicon lexicon;
    private readonly NeuralG2p? neuralModel;

    public EnglishG2p(CmuLexicon dictionary, NeuralG2p? neural)
    {
        this.lexicon = dictionary;
        this.neuralModel = neural;
    }

    private const string Punctuation = ".,!?;:—…\"()";
    private static readonly FrozenDictionary<string, string> FunctionWords = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["a"] = "ə", ["an"] = "ən", ["the"] = "ðə", ["and"] = "ənd", ["of"] = "əv", ["to"] = "tə", ["for"] = "fə", ["from"] = "fɹəm", ["at"] = "ət", ["as"] = "əz", ["was"] = "wəz", ["were"] = "wə", ["or"] = "ɔː", ["but"] = "bət", ["than"] = "ðən", ["are"] = "ɑː", ["your"] = "jɔː", ["you"] = "juː", ["i"] = "ˈI",
        ["because"] = "bɪkˈɒz", ["into"] = "ˈɪntuː", ["onto"] = "ˈɒntuː", ["is"] = "ɪz", ["it"] = "ɪt", ["in"] = "ɪn", ["on"] = "ɒn", ["with"] = "wɪð", ["by"] = "bI", ["be"] = "bi", ["been"] = "biːn", ["has"] = "həz",
        ["have"] = "həv", ["had"] = "həd", ["do"] = "du", ["does"] = "dəz", ["can"] = "kən", ["will"] = "wɪl", ["would"] = "wʊd", ["should"] = "ʃʊd", ["could"] = "kʊd", ["shall"] = "ʃal", ["he"] = "hi",
        ["she"] = "ʃi", ["we"] = "wi", ["me"] = "mi", ["they"] = "ðA", ["them"] = "ðəm", ["us"] = "ʌs", ["our"] = "Wə", ["my"] = "mI", ["his"] = "hɪz", ["her"] = "hə", ["its"] = "ɪts", ["that"] = "ðat", ["this"] = "ðɪs", ["there"] = "ðɛə", ["their"] = "ðɛə", ["so"] = "sQ", ["if"] = "ɪf",
        ["not"] = "nˈɒt", ["no"] = "nˈQ", ["yes"] = "jˈɛs", ["ok"] = "ˌQkˈA", ["okay"] = "ˌQkˈA", ["data"] = "dˈAtə", ["either"] = "ˈIðə", ["neither"] = "nˈIðə", ["schedule"] = "ʃˈɛdjuːl", ["route"] = "ɹˈuːt",
        ["tomato"] = "təmˈɑːtQ", ["aluminium"] = "ˌaljʊmˈɪnɪəm", ["privenex"] = "ˈalfə", ["process"] = "pɹˈQsɛs", ["progress"] = "pɹˈQɡɹɛs", ["privacy"] = "pɹˈɪvəsi", ["garage"] = "ɡˈaɹɑːʒ",
    }.ToFrozenDictionary(StringComparer.Ordinal);

    // Letters as spelled in the British alphabet, primary stress each.
    private static readonly string[] Letters = ["ˈA", "bˈiː", "sˈiː", "dˈiː", "ˈiː", "ˈɛf", "ʤˈiː", "ˈAʧ", "ˈI", "ʤˈA", "kˈA", "ˈɛl", "ˈɛm", "ˈɛn", "ˈQ", "pˈiː", "kjˈuː", "ˈɑː", "ˈɛs", "tˈiː", "jˈuː", "vˈiː", "dˈʌbᵊljuː", "ˈɛks", "wˈI", "zˈɛd"];
    private static readonly string[] DigitWords = ["zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine"];

    public string Phonemize(string text)
    {
        var normalized = TextNormalizer.Normalize(text);
        var items = new List<(string Text, bool Punct)>();
        foreach (Match m in TokenRx().Matches(normalized))
        {
            var token = m.Value;
            // The token pattern matches each mark as its own one-character token, so only
            // single-character tokens can be punctuation.
            if (token.Length == 1 && Punctuation.Contains(token[0], StringComparison.Ordinal))
            {
                items.Add((token, true));
                continue;
            }
            // The pattern matches digits one at a time, so "42" is read as "four two". Non-ASCII
            // digits fail this check and go to Word.
            if (token.Length == 1 && char.IsAsciiDigit(token[0]))
            {
                items.Add((Word(DigitWords[token[0] - '0']), false));
                continue;
            }
            items.Add((Word(token), false));
        }
        // "the" before a word that begins with a vowel sound is said ði.
        for (var i = 0; i + 1 < items.Count; i++)
        {
            // A following punctuation mark never triggers ði, because its text is the mark and not
            // phonemes.
            if (items[i].Text != "ðə" || items[i + 1].Punct || !StartsWithVowelSound(items[i + 1].Text)) continue;
            items[i] = ("ði", false);
        }
        var sb = new StringBuilder();
        var quoteOpen = false;
        foreach (var (itemText, punct) in items)
        {
            // Skipping empty items stops them from adding a stray separating space.
            if (itemText.Length == 0) continue;
            if (punct)
            {
                // An opening bracket or quote gets a leading space and no
                // trailing one; every other mark is followed by a space.
                // Quotes alternate: the first opens, the next closes.
                var openingPunct = itemText is "(" || (itemText is "\"" && (quoteOpen = !quoteOpen));
                if (openingPunct && sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
                sb.Append(itemText);
                if (!openingPunct) sb.Append(' ');
            }
            else
            {
                // No space is added after an opening bracket or quote, so the next word attaches
                // to it.
                if (sb.Length > 0 && sb[^1] != ' ' && sb[^1] != '(' && !(sb[^1] == '"' && quoteOpen)) sb.Append(' ');
                sb.Append(itemText);
            }
        }
        // Trim drops the space that follows the final mark.
        return sb.ToString().Trim();
    }

    // Skips stress marks and reports whether the first phoneme is a vowel.
    private static bool StartsWithVowelSound(string phonemes)
    {
        foreach (var ch in phonemes)
        {
            if (ch is 'ˈ' or 'ˌ') continue;
            // The capital letters in this set count as vowels here, and so does ᵊ.
            return "aeiouɑɒɔəɛɜɪʊʌAIOQWYᵊæ".Contains(ch, StringComparison.Ordinal);
        }
        return false;
    }

    // Acronym-shaped tokens (two to six capitals) are spelled ahead of the
    // lexicon, which is what a reader assumes: "GPU" is named, not
    // pronounced. Vowel letters mark a word once it is longer than three
    // letters; Y counts as one, which keeps "GOTY" a word while "PNG" and
    // "NTSC" are spelled.
    private static bool IsAcronym(string token)
    {
        var length = token.Length;
        if (length < 2 || length > 6 || !token.All(char.IsAsciiLetterUpper)) return false;
        // Tokens longer than three letters are spelled only when they contain none of A, E, I, O,
        // U or Y. Three letters or fewer are always spelled.
        return !token.Any(c => "AEIOUY".Contains(c, StringComparison.Ordinal)) || token.Length <= 3;
    }

    // Letter-name spelling: the last name keeps its primary stress, every
    // earlier one is demoted to secondary.
    private static string Spell(string token)
    {
        // Only ASCII letters are kept, so every index into Letters falls in 0..25. For "GPU" this
        // gives three letter names.
        var parts = token.Where(char.IsAsciiLetter).Select(c => Letters[char.ToLowerInvariant(c) - 'a']).ToList();
        // A token with no letters spells to an empty string, and Phonemize skips empty items.
        if (parts.Count <= 1) return parts.Count == 1 ? parts[0] : string.Empty;
        // Every name except the last has its primary mark replaced by secondary, so the spelled
        // token ends on its only primary stress.
        for (var i = 0; i < parts.Count - 1; i++) parts[i] = parts[i].Replace('ˈ', 'ˌ');
        return string.Concat(parts);
    }

    // The standard plural-sound rule: hissing ends take -ɪz ("files",
    // "caches"), voiceless endings take the bare s ("ports"), everything
    // else, vowels included, takes z ("frames", "tools").
    private static string PluralSuffix(string stem)
    {
        // Stress marks are trimmed first so the suffix depends on the last sound rather than on a
        // trailing mark.
        var sound = stem.TrimEnd('ˈ', 'ˌ');
        if (sound.Length == 0) return "z";
        switch (sound[^1])
        {
            case 's' or 'z' or 'ʃ' or 'ʒ' or 'ʤ' or 'ʧ':
                return "ɪz";
            case 'f' or 'k' or 'p' or 't' or 'θ':
                return "s";
            default:
                return "z";
        }
    }

    public string Word(string token)
    {
        ArgumentNullException.ThrowIfNull(token);
        var lower = token.ToLowerInvariant();
        // The acronym check runs on the original casing before the function-word lookup, so "US"
        // is spelled by letter while "us" takes the hand-fixed form.
        if (IsAcronym(token)) return Spell(token);
        if (FunctionWords.TryGetValue(lower, out var fixedForm)) return fixedForm;
        // Single letters are spelled only after the function-word lookup, so "a" and "i" keep
        // their fixed forms.
        if (token.Length == 1) return Spell(token);
        if (lexicon.TryGet(lower, out var direct))
            return BritishPhonemizer.Convert(direct, lower);
        // Mixed-case names, developer vocabulary and acronyms are not in
        // the dictionary, and a letter-by-letter spelling reads worse than
        // a plausible guess — neural model next, letter names last.
        if (token.All(char.IsAsciiLetterUpper)) return Spell(token);

        // A possessive is lowercased before the recursive call, so the stem is never taken for an
        // acronym. For example, "cat's" becomes Word("cat") followed by the plural suffix.
        if (lower.EndsWith("'s", StringComparison.Ordinal) && lower.Length > 2)
        {
            var stem = Word(lower[..^2]);
            return stem + PluralSuffix(stem);
        }
        // Requiring more than three letters leaves a singular stem of at least three letters, and
        // the plural form is tried only when that stem is in the lexicon.
        if (lower.EndsWith('s') && lower.Length > 3 && lexicon.TryGet(lower[..^1], out var singular))
        {
            var stem = BritishPhonemizer.Convert(singular, lower[..^1]);
            return stem + PluralSuffix(stem);
        }

        var compound = Compound(lower);
        if (compound is not null) return compound;

        // The neural model may be null, and it only sees tokens made entirely of ASCII lowercase
        // letters. An empty prediction falls through to spelling.
        if (neuralModel is not null && lower.All(char.IsAsciiLetterLower))
        {
            var neural = neuralModel.Predict(lower);
            if (neural.Length > 0) return BritishPhonemizer.Convert(neural, lower);
        }
        return Spell(token);
    }

    private string? Compound(string word)
    {
        // Both halves keep at least three letters, and the longest head is tried first. For
        // "workflow" (8 letters) the loop tries "workf"+"low", then "work"+"flow", then
        // "wor"+"kflow".
        for (var cut = word.Length - 3; cut >= 3; cut--)
        {
            var head = word[..cut];
            var tail = word[cut..];
            if (lexicon.TryGet(head, out var a) && lexicon.TryGet(tail, out var b))
            {
                // A head that is also a function word uses its hand-fixed form rather than the
                // dictionary entry.
                var first = FunctionWords.TryGetValue(head, out var fw) ? fw : BritishPhonemizer.Convert(a, head);
                // The tail's primary stresses are demoted so the compound carries its main stress
                // on the head.
                var second = BritishPhonemizer.Convert(b, tail).Replace('ˈ', 'ˌ');
                return first + second;
            }
        }
        return null;
    }

    [GeneratedRegex(@"[A-Za-z]+(?:'[A-Za-z]+)*|\d|[.,!?;:—…""()]", RegexOptions.CultureInvariant)]
    private static partial Regex TokenRx();
}

public static class TtsEngineNames
{
    public static string Id(this TtsEngineKind kind) => kind switch
    {
        TtsEngineKind.KokoroOpen => "kokoro-open",
        TtsEngineKind.WindowsVoice => "windows-voice",
        TtsEngineKind.KokoroEspeakDev => "kokoro-espeak-dev",
        _ => "none",
    };
}
