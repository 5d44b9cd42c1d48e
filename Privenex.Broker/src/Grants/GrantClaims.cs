using System.Text.Json.Nodes;

namespace Privenex.Broker.Grants;

/// <summary>
/// What a verified grant allows: one step (task, action, capability) for one tenant and user, with
/// the exact arguments. <see cref="Jti"/> is the token id that makes it one-time.
/// </summary>
public sealed record GrantClaims(
    string Jti,
    DateTimeOffset ExpiresAt,
    Guid TaskId,
    Guid ActionId,
    Guid TenantId,
    Guid UserId,
    string Capability,
    JsonObject Args)
{
    /// <summary>Claim names in the signed token.</summary>
    public const string TaskIdClaim = "taskId", ActionIdClaim = "actionId", TenantIdClaim = "tenantId",
        UserIdClaim = "userId", CapabilityClaim = "capability", ArgsClaim = "args";
}
