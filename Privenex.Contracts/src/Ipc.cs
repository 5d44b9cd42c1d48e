using System.Text.Json;
using System.Text.Json.Serialization;

namespace Privenex.Contracts;

/// <summary>
/// One execute request from the Host Service. Arguments are not part of it: they come only from
/// the signed grant's claims.
/// </summary>
public sealed record IpcRequest(
    string ProtocolVersion,
    Guid RequestId,
    Guid CorrelationId,
    Guid ActionId,
    Guid TaskId,
    Guid TenantId,
    Guid UserId,
    string Capability,
    string? Grant,
    DateTimeOffset DeadlineUtc,
    string? Traceparent = null);

/// <summary>The broker's answer to one execute request.</summary>
public sealed record IpcResponse(
    string ProtocolVersion,
    Guid RequestId,
    Guid CorrelationId,
    Guid ActionId,
    IpcOutcome Outcome,
    IpcVerification Verification,
    IpcEvidence? Evidence,
    IpcError? Error,
    long DurationMs,
    AdapterInfo? Adapter)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public LocalData? LocalData { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SharedContent? SharedContent { get; init; }
}

[JsonConverter(typeof(StrictEnumConverter<IpcOutcome>))]
public enum IpcOutcome
{
    Succeeded,
    Failed,
    Rejected,
}

public sealed record IpcVerification(VerificationStatus Status, IReadOnlyList<VerificationCheck> Checks);

public sealed record VerificationCheck(string Name, bool Passed, string Detail);

[JsonConverter(typeof(StrictEnumConverter<VerificationStatus>))]
public enum VerificationStatus
{
    /// <summary>The step was done and checked.</summary>
    Passed,
    /// <summary>The check showed the step did not happen.</summary>
    Failed,
    /// <summary>The step may have happened, but it could not be confirmed.</summary>
    Uncertain,
    Unknown,
    NotRun,
    /// <summary>The step ran but left the document needing a fix.</summary>
    NeedsRepair,
    /// <summary>Going on would not have been safe.</summary>
    Unsafe,
}

public sealed record IpcError(IpcErrorCode Code, string Message, bool Retryable);

/// <summary>Error codes; on the wire in lower snake case (see <see cref="IpcErrorCodes.ToWire"/>).</summary>
[JsonConverter(typeof(IpcErrorCodeConverter))]
public enum IpcErrorCode
{
    GrantMissing,
    GrantExpired,
    GrantReplayed,
    ActionMismatch,
    UnsupportedCapability,
    ArgsInvalid,
    TimedOut,
    OwnershipMismatch,
    AdapterUnavailable,
    AdapterCrashed,
    VerificationFailed,
    Cancelled,
    InvalidReq,
    Internal,
    /// <summary>The app or the system refused or failed the step.</summary>
    ActionFailed,
    /// <summary>The step may or may not have happened.</summary>
    Uncertain,
    /// <summary>The user must answer something on screen first.</summary>
    UserActionRequired,
    /// <summary>The app's window wasn't in a state the step needs.</summary>
    DesktopNotReady,
}

public static class IpcErrorCodes
{
    /// <summary>GrantMissing is "grant_missing".</summary>
    public static string ToWire(IpcErrorCode code) => JsonNamingPolicy.SnakeCaseLower.ConvertName(code.ToString());
}

/// <summary>Error codes as lower snake case strings; numbers and unknown names are refused.</summary>
public sealed class IpcErrorCodeConverter() : JsonStringEnumConverter<IpcErrorCode>(JsonNamingPolicy.SnakeCaseLower, allowIntegerValues: false);

/// <summary>What the broker saw, hashed, so the step can be audited without its content.</summary>
public sealed record IpcEvidence(string ContentHash, string Source, string Summary, DateTimeOffset CapturedAt);

public sealed record AdapterInfo(string Id, string Version);

/// <summary>
/// Data for the shell's result tile, kept on this PC. <see cref="Kind"/> selects the members:
/// "table" (Title, Columns, Rows, Truncated, Notes), a file kind such as "screenshot" or
/// "saved_file" (Path, DisplayName), "folder_listing" (Entries, Total, Truncated).
/// </summary>
public sealed record LocalData(string Kind)
{
    public const string TableKind = "table";
    public const string FolderListingKind = "folder_listing";

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Title { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Columns { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<IReadOnlyList<string>>? Rows { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? Notes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Path { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DisplayName { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<LocalEntry>? Entries { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? Total { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Truncated { get; init; }

    public static LocalData Table(string title, IReadOnlyList<string> columns,
        IReadOnlyList<IReadOnlyList<string>> rows, bool truncated, IReadOnlyList<string>? notes) =>
        new(TableKind) { Title = title, Columns = columns, Rows = rows, Truncated = truncated, Notes = notes };

    public static LocalData File(string kind, string path, string displayName) =>
        new(kind) { Path = path, DisplayName = displayName };

    public static LocalData FolderListing(IReadOnlyList<LocalEntry> entries, int total, bool truncated) =>
        new(FolderListingKind) { Entries = entries, Total = total, Truncated = truncated };
}

/// <summary>One folder entry; Type is "folder" or "file", and folders carry no size.</summary>
public sealed record LocalEntry(string Name, string Type, long? SizeBytes, DateTimeOffset? ModifiedAt);
