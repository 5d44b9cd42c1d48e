using System.Text.Json;
using System.Text.Json.Nodes;
using Privenex.Contracts;

namespace Privenex.Broker.Sdk;

/// <summary>
/// One step handed to an adapter: schema-checked arguments from the grant, this task's sessions,
/// and the task's own work directory.
/// </summary>
public sealed record AdapterInvocation(
    Guid TaskId,
    Guid ActionId,
    Guid CorrelationId,
    string Capability,
    JsonObject Arguments,
    ITaskSessions Sessions,
    string WorkDirectory)
{
    /// <summary>The named argument as a string; missing or of another kind is an invalid argument.</summary>
    public string RequireString(string name) =>
        Arguments[name] is JsonValue v && v.GetValueKind() == JsonValueKind.String
            ? v.GetValue<string>()
            : throw new AdapterException(IpcErrorCode.ArgsInvalid, MissingMessage(name));

    private static string MissingMessage(string name) => $"The step is missing its '{name}' detail.";
}

/// <summary>What an adapter did, as checked by the adapter itself.</summary>
public sealed record AdapterOutcome(
    VerificationStatus Status,
    IReadOnlyList<VerificationCheck> Checks,
    IpcEvidence? Evidence)
{
    public LocalData? LocalData { get; init; }
    public SharedContent? SharedContent { get; init; }

    /// <summary>A step that was done and confirmed by its checks.</summary>
    public static AdapterOutcome Verified(IReadOnlyList<VerificationCheck> checks, IpcEvidence evidence) =>
        new(VerificationStatus.Passed, checks, evidence);
}

/// <summary>
/// A refusal or failure with its error code; the message is shown to the user, so it names no
/// paths, titles or arguments.
/// </summary>
public sealed class AdapterException(
    IpcErrorCode code,
    string message,
    bool retryable = false,
    VerificationStatus verification = VerificationStatus.NotRun,
    IReadOnlyList<VerificationCheck>? checks = null) : Exception(message)
{
    public IpcErrorCode Code { get; } = code;
    public bool Retryable { get; } = retryable;
    public VerificationStatus Verification { get; } = verification;
    public IReadOnlyList<VerificationCheck> Checks { get; } = checks ?? [];
}
