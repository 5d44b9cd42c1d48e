using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Privenex.Contracts;

namespace Privenex.Broker.Grants;

/// <summary>
/// Checks a request's grant: a JWT signed with one of the keys of the grant service's key set
/// (JWKS), issued for this broker, unexpired, naming exactly this step, used at most once.
/// </summary>
public sealed class GrantVerifier
{
    private static readonly TimeSpan RefetchInterval = TimeSpan.FromSeconds(10);

    private readonly BrokerOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger _log;
    private readonly Func<CancellationToken, Task<string>> _fetchJwks;
    private readonly JsonWebTokenHandler _handler = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> _used = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _fetchLock = new(1, 1);
    private IReadOnlyList<SecurityKey> _keys = [];
    private DateTimeOffset _lastFetch = DateTimeOffset.MinValue;

    /// <param name="fetchJwks">Reads the key set; defaults to an HTTP GET of <see cref="BrokerOptions.JwksUrl"/>.</param>
    public GrantVerifier(BrokerOptions options, TimeProvider time, ILogger log,
        Func<CancellationToken, Task<string>>? fetchJwks = null)
    {
        _options = options;
        _time = time;
        _log = log;
        _fetchJwks = fetchJwks ?? HttpFetch;
    }

    public bool HasKeys => _keys.Count > 0;

    /// <summary>Loads the key set; false (and the keys kept as they were) when it can't be read.</summary>
    public async Task<bool> LoadKeysAsync(CancellationToken cancellationToken)
    {
        await _fetchLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _lastFetch = _time.GetUtcNow();
            var set = new JsonWebKeySet(await _fetchJwks(cancellationToken).ConfigureAwait(false));
            var keys = set.GetSigningKeys();
            if (keys.Count == 0)
            {
                Log.JwksFetchFailed(_log, "no_signing_keys");
                return false;
            }
            _keys = keys.ToArray();
            Log.JwksLoaded(_log, _keys.Count, string.Join(',', _keys.Select(k => k.KeyId)));
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.JwksFetchFailed(_log, ex.GetType().Name);
            return false;
        }
        finally
        {
            _fetchLock.Release();
        }
    }

    public async Task<GrantVerification> VerifyAsync(IpcRequest req, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(req.Grant))
        {
            return GrantVerification.Fail(IpcErrorCode.GrantMissing, "grant_missing");
        }
        if (!_handler.CanReadToken(req.Grant))
        {
            return GrantVerification.Fail(IpcErrorCode.GrantMissing, "grant_malformed");
        }

        var result = await ValidateAsync(req.Grant).ConfigureAwait(false);
        // A key the broker hasn't seen yet (rotation, or none loaded at start) triggers one reload.
        if (!result.IsValid && (!HasKeys || result.Exception is SecurityTokenSignatureKeyNotFoundException)
            && _time.GetUtcNow() - _lastFetch >= RefetchInterval
            && await LoadKeysAsync(cancellationToken).ConfigureAwait(false))
        {
            result = await ValidateAsync(req.Grant).ConfigureAwait(false);
        }
        if (!result.IsValid)
        {
            return GrantVerification.Fail(IpcErrorCode.GrantMissing, HasKeys ? "token_invalid" : "keys_unavailable");
        }

        var token = (JsonWebToken)result.SecurityToken;
        JsonObject payload;
        try
        {
            payload = JsonNode.Parse(Base64UrlEncoder.Decode(token.EncodedPayload))!.AsObject();
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
        {
            return GrantVerification.Fail(IpcErrorCode.GrantMissing, "payload_malformed");
        }

        if (payload["exp"] is not JsonValue exp || !exp.TryGetValue(out long expSeconds))
        {
            return GrantVerification.Fail(IpcErrorCode.GrantMissing, "exp_missing");
        }
        var expiresAt = DateTimeOffset.FromUnixTimeSeconds(expSeconds);
        if (expiresAt <= _time.GetUtcNow())
        {
            return GrantVerification.Fail(IpcErrorCode.GrantExpired, "expired");
        }
        if (Text(payload, JwtRegisteredClaimNames.Jti) is not { Length: > 0 } jti
            || payload[GrantClaims.ArgsClaim] is not JsonObject args)
        {
            return GrantVerification.Fail(IpcErrorCode.GrantMissing, "claims_missing");
        }

        // The grant names one step; every field of the request must be that step.
        if (Id(payload, GrantClaims.TaskIdClaim) != req.TaskId || Id(payload, GrantClaims.ActionIdClaim) != req.ActionId
            || Id(payload, GrantClaims.TenantIdClaim) != req.TenantId || Id(payload, GrantClaims.UserIdClaim) != req.UserId
            || Text(payload, GrantClaims.CapabilityClaim) != req.Capability)
        {
            return GrantVerification.Fail(IpcErrorCode.ActionMismatch, "claims_mismatch");
        }

        return new GrantVerification(new GrantClaims(jti, expiresAt, req.TaskId, req.ActionId, req.TenantId,
            req.UserId, req.Capability, args), null, null);
    }

    /// <summary>Marks the grant used; false when its token id was used before.</summary>
    public bool TryConsume(GrantClaims claims)
    {
        var now = _time.GetUtcNow();
        // Expired ids can never verify again, so they need no remembering.
        foreach (var (jti, until) in _used)
            if (until <= now) _used.TryRemove(jti, out _);
        return _used.TryAdd(claims.Jti, claims.ExpiresAt);
    }

    private Task<TokenValidationResult> ValidateAsync(string grant) =>
        _handler.ValidateTokenAsync(grant, new TokenValidationParameters
        {
            ValidIssuer = _options.Issuer,
            ValidAudience = _options.Audience,
            IssuerSigningKeys = _keys,
            ValidAlgorithms = [SecurityAlgorithms.RsaSha256],
            // Expiry is checked against the broker's clock, so it is told apart from a bad signature.
            ValidateLifetime = false,
            RequireSignedTokens = true,
        });

    private static string? Text(JsonObject o, string name) =>
        o[name] is JsonValue v && v.TryGetValue(out string? s) ? s : null;

    private static Guid? Id(JsonObject o, string name) =>
        Guid.TryParseExact(Text(o, name), "D", out var g) ? g : null;

    private async Task<string> HttpFetch(CancellationToken cancellationToken)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        return await http.GetStringAsync(_options.JwksUrl, cancellationToken).ConfigureAwait(false);
    }
}
