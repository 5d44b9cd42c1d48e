using Privenex.Contracts;

namespace Privenex.Broker.Grants;

/// <summary>
/// Outcome of verifying a grant string. Either the claims (ok) or a failure with a
/// broker error code and reason.
/// </summary>
public sealed record GrantVerification(GrantClaims? Claims, IpcErrorCode? Code, string? Reason)
{
    /// <summary>
    /// Both conditions are checked, so a value with claims and an error code still fails.
    /// </summary>
    public bool Ok => Claims is not null && Code is null;
    public static GrantVerification Fail(IpcErrorCode code, string reason) => new(null, code, reason);
}
