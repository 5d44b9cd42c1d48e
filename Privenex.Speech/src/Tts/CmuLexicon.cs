namespace Privenex.Speech.Tts;

/// <summary>A CMU pronouncing dictionary (<c>WORD  P1 P2 ...</c>, ARPAbet with stress digits); first variant wins.</summary>
public sealed class CmuLexicon
{
    private readonly Dictionary<string, string> _entries = new(StringComparer.Ordinal);

    public CmuLexicon(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            if (line.StartsWith(";;;", StringComparison.Ordinal)) continue;
            var split = line.IndexOf(' ');
            if (split <= 0) continue;
            var word = line[..split].ToLowerInvariant();
            if (word.EndsWith(')')) continue;
            _entries.TryAdd(word, line[split..].Trim());
        }
    }

    public bool TryGet(string word, out string phones) => _entries.TryGetValue(word, out phones!);
}
