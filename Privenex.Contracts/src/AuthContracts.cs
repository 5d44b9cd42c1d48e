/*
 * Immutable request and response records for dev login, device enrollment, and a session that
 * carries a token with its user and tenant.
 */
namespace Privenex.Contracts;

public sealed record DevLoginRequest(string Email);

public sealed record TenantDto(Guid Id, string Name, string Residency, string PolicyVersion);

public sealed record UserDto(
    Guid Id,
    Guid TenantId,
    string DisplayName,
    IReadOnlyList<string> Roles);

public sealed record SessionResponse(
    string AccessToken,
    DateTimeOffset ExpiresAt,
    UserDto User,
    TenantDto Tenant)
{
    /// <summary>
    /// Printing a session shows only the user and tenant ids, so the access token never appears in
    /// logged text.
    /// </summary>
    public override string ToString() => $"SessionResponse {{ User = {User.Id}, Tenant = {Tenant.Id} }}";
}

public sealed record EnrollDeviceRequest(string Name, string Platform);
