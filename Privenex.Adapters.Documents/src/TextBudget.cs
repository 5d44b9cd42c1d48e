namespace Privenex.Adapters.Documents;

/// <summary>
/// The characters a read may still materialise. A take is all or nothing, and one that doesn't fit
/// spends the budget, so the read stops there rather than leaving holes further on.
/// </summary>
public sealed class TextBudget(int maxChars)
{
    private int _left = maxChars;
    private bool _refused;

    public bool Exhausted => _refused || _left <= 0;

    public bool Take(int chars)
    {
        if (_refused || chars > _left) { _refused = true; return false; }
        _left -= chars;
        return true;
    }
}
