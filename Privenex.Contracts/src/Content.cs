using System.Text.Json.Serialization;

namespace Privenex.Contracts;

/// <summary>
/// A calculated value returned by the read-only calculator adapter.
/// </summary>
public sealed record CalcValue(string Name, string Value, string Unit);

/// <summary>
/// One piece of content handed across a capability grant. <see cref="Kind"/> selects which of the
/// other members are populated: <see cref="DocumentContentKind"/> sets <see cref="Documents"/>,
/// <see cref="FileNamesKind"/> sets <see cref="Files"/> (with <see cref="TotalMatches"/> when the
/// grant carried a pattern).
/// </summary>
public sealed record SharedContent(string Kind)
{
    public const string DocumentContentKind = "document_content";
    public const string FileNamesKind = "file_names";

    /// <summary>
    /// Null members are left out of the JSON, so output carries only the list that Kind selects.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<SharedDocument>? Documents { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<SharedFileName>? Files { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? TotalMatches { get; init; }

    /// <summary>
    /// Replaces the record's generated ToString, which would print every member, so logs show only
    /// Kind and never document excerpts or file names.
    /// </summary>
    public override string ToString() => "SharedContent { Kind = " + Kind + " }";
}

/// <summary>One shared file, ready to be used as model input.</summary>
public sealed record SharedDocument(
    string Ref,
    string FileName,
    string FileType,
    string UnitKind,
    int UnitCount,
    IReadOnlyList<DocumentExcerpt> Excerpts,
    IReadOnlyList<string> Unreadable,
    IReadOnlyList<string> Recognised,
    bool Partial)
{
    /// <summary>
    /// Logs the excerpt count, not the excerpts or the file name.
    /// </summary>
    public override string ToString() => $"SharedDocument {{ Ref = {Ref}, Excerpts = {Excerpts.Count} }}";
}

/// <summary>An extracted excerpt with its structured source reference.</summary>
public sealed record DocumentExcerpt(string Location, string Text)
{
    /// <summary>
    /// Logs the excerpt's length, never its text.
    /// </summary>
    public override string ToString() => $"DocumentExcerpt {{ Location = {Location}, Chars = {Text.Length} }}";
}

/// <summary>One shared file name / metadata record for the "discover file names/metadata" grant —
/// source location included.</summary>
public sealed record SharedFileName(string Name, string Location, DateTimeOffset? ModifiedAt);

/// <summary>The shell's local-model context can include app/title/state descriptions, never raw
/// screen images.</summary>
public sealed record LocalWindow(string App, string Title, string State, bool Focused)
{
    /// <summary>
    /// Prints State only, so the app name and window title stay out of logs.
    /// </summary>
    public override string ToString() => "LocalWindow { State = " + State + " }";
}

/// <summary>Adapter health from the shell status surface.</summary>
public sealed record AdapterHealth(string Id, bool Healthy);
