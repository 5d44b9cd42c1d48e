namespace Privenex.Adapters.Documents;

/// <summary>
/// A document that exists but could not be interpreted — truncated, corrupt, or not actually the
/// format its extension claims.
/// </summary>
public sealed class DocumentReadException : Exception
{
    public DocumentReadException(string message) : base(message) { }
    public DocumentReadException(string message, Exception inner) : base(message, inner) { }
    /// <summary>
    /// The parameterless form supplies a fixed message in place of the base exception's generic
    /// one.
    /// </summary>
    public DocumentReadException() : base("The document could not be read.") { }
}
