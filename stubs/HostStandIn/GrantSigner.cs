// Stands in for the cloud grant service: holds the grant-signing RSA key, publishes its public half
// as a JWKS, and mints RS256 grants for one step.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HostStandIn;

/// <summary>What a grant allows: one step of one task, for one tenant and user, with its arguments.</summary>
public sealed record GrantSpec(Guid TaskId, Guid ActionId, Guid TenantId, Guid UserId, string Capability, JsonObject Args);

public sealed class GrantSigner
{
    public const string Issuer = "grant-service";
    public const string Audience = "broker";

    private readonly RSA _rsa;

    public GrantSigner(RSA rsa)
    {
        _rsa = rsa;
        var p = rsa.ExportParameters(false);
        // The key id is the hash of the public key, so it changes with the key and no other way.
        KeyId = Convert.ToHexStringLower(SHA256.HashData([.. p.Modulus!, .. p.Exponent!]))[..16];
        JwksJson = new JsonObject
        {
            ["keys"] = new JsonArray(new JsonObject
            {
                ["kty"] = "RSA", ["use"] = "sig", ["alg"] = "RS256", ["kid"] = KeyId,
                ["n"] = B64(p.Modulus!), ["e"] = B64(p.Exponent!),
            }),
        }.ToJsonString();
    }

    public string KeyId { get; }
    public string JwksJson { get; }

    /// <summary>The key in a PEM file, made on first use (readable by this user alone).</summary>
    public static GrantSigner FromFile(string path)
    {
        var rsa = RSA.Create();
        if (File.Exists(path))
        {
            rsa.ImportFromPem(File.ReadAllText(path));
            return new GrantSigner(rsa);
        }
        rsa.KeySize = 2048;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var create = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) create.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var file = new FileStream(path, create))
        using (var w = new StreamWriter(file))
        {
            w.Write(rsa.ExportPkcs8PrivateKeyPem());
        }
        return new GrantSigner(rsa);
    }

    public static string DefaultKeyFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "PRIVENEX", "host-standin", "grant-key.pem");

    /// <summary>A signed grant for the step, valid until <paramref name="expiresAt"/>, with a fresh token id.</summary>
    public string Mint(GrantSpec spec, DateTimeOffset expiresAt, string? jti = null)
    {
        var header = new JsonObject { ["alg"] = "RS256", ["typ"] = "JWT", ["kid"] = KeyId };
        var now = DateTimeOffset.UtcNow;
        var payload = new JsonObject
        {
            ["iss"] = Issuer, ["aud"] = Audience, ["jti"] = jti ?? Guid.NewGuid().ToString("N"),
            ["iat"] = Math.Min(now.ToUnixTimeSeconds(), expiresAt.ToUnixTimeSeconds()),
            ["exp"] = expiresAt.ToUnixTimeSeconds(),
            ["taskId"] = spec.TaskId.ToString("D"), ["actionId"] = spec.ActionId.ToString("D"),
            ["tenantId"] = spec.TenantId.ToString("D"), ["userId"] = spec.UserId.ToString("D"),
            ["capability"] = spec.Capability, ["args"] = spec.Args.DeepClone(),
        };
        var signingInput = B64(Encoding.UTF8.GetBytes(header.ToJsonString())) + "." +
                           B64(Encoding.UTF8.GetBytes(payload.ToJsonString()));
        var signature = _rsa.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return signingInput + "." + B64(signature);
    }

    private static string B64(byte[] bytes) => System.Buffers.Text.Base64Url.EncodeToString(bytes);
}
