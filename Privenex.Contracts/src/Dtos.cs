namespace Privenex.Contracts;

public sealed record DeviceDto(
    Guid Id,
    Guid TenantId,
    Guid UserId,
    string Name,
    string Platform,
    string Status,
    DateTimeOffset EnrolledAt);

public sealed record CreateTaskRequest(string Utterance, string InputMode, Guid DeviceId);

public sealed record ApprovalRequest(string Decision, long TaskVersion);

// The grant itself is left out of the text form so it never ends up in logs.
public sealed record GrantResponse(string Grant, DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// The round-trip "O" format keeps ExpiresAt's offset and full precision; members added to this
    /// record later won't appear here unless written in.
    /// </summary>
    public override string ToString() => $"GrantResponse {{ ExpiresAt = {ExpiresAt:O} }}";
}

public sealed record ActionErrorDto(string Code, string Message);

public sealed record EvidenceDto(Guid Id, Guid ActionId, string ContentHash, string Source, string Outcome, string Summary, DateTimeOffset CapturedAt);
