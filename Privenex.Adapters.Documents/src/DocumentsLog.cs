/*
 * Declares compile-time generated logging methods for the documents adapter, each writing one
 * Information-level structured event with a fixed event id from 300 to 303; the generator supplies
 * the method bodies.
 */
using Microsoft.Extensions.Logging;

namespace Privenex.Adapters.Documents;

/// <summary>
/// Source-generated logs for <c>Privenex.Adapters.Documents.dll</c>.
/// </summary>
internal static partial class DocumentsLog
{
    /// <summary>
    /// Template placeholders bind to parameters by name, so renaming a parameter without its
    /// placeholder breaks generation.
    /// </summary>
    [LoggerMessage(300, LogLevel.Information, "documents.done {Capability} {Verified} {ElapsedMs}")]
    public static partial void Done(
        ILogger log,
        string capability,
        bool verified,
        long elapsedMs);

    [LoggerMessage(301, LogLevel.Information, "documents.failed {Capability} {Reason} {ElapsedMs}")]
    public static partial void Failed(
        ILogger log,
        string capability,
        string reason,
        long elapsedMs);

    /// <summary>
    /// The five counts are logged as separate structured properties.
    /// </summary>
    [LoggerMessage(302, LogLevel.Information, "documents.read {Documents} {Parts} {Recognised} {Unreadable} {SharedChars}")]
    public static partial void Read(
        ILogger log,
        int documents,
        int parts,
        int recognised,
        int unreadable,
        int sharedChars);

    [LoggerMessage(303, LogLevel.Information, "documents.counts {Capability} {Matches} {Scanned} {Truncated}")]
    public static partial void Counts(
        ILogger log,
        string capability,
        int matches,
        int scanned,
        bool truncated);
}
