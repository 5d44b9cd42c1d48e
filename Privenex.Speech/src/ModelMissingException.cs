namespace Privenex.Speech;

/// <summary>
/// Thrown when a model is not available.
/// </summary>
public sealed class ModelMissingException : Exception
{
    public ModelMissingException()
    {
    }

    /// <summary>
    /// Puts role into the message as given; a null role leaves a blank gap.
    /// </summary>
    public ModelMissingException(string role)
        : base("The " + role + " model is not available.")
    {
    }

    public ModelMissingException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
