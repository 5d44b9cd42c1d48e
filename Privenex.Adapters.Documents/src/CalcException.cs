namespace Privenex.Adapters.Documents;

/// <summary>
/// A calculation that cannot produce a single number.
/// </summary>
public sealed class CalcException : Exception
{
    public CalcException(string message) : base(message)
    {
    }

    /// <summary>
    /// Gives callers a fixed, user-readable message when no detail is supplied.
    /// </summary>
    public CalcException() : this("That calculation isn't possible.")
    {
    }

    public CalcException(string message, Exception inner) : base(message, inner)
    {
    }
}
