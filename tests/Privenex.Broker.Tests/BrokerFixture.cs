using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using HostStandIn;
using Microsoft.Extensions.Logging.Abstractions;
using Privenex.Contracts;

namespace Privenex.Broker.Tests;

/// <summary>
/// The broker as Main builds it, with the mock flag, on a temp desktop; grants come from the
/// stand-in host's signer, whose key set the broker loads.
/// </summary>
public sealed class BrokerFixture : IDisposable
{
    public static readonly Guid Tenant = Guid.NewGuid(), User = Guid.NewGuid();

    public GrantSigner Signer { get; } = new(RSA.Create(2048));
    public string Root { get; } = Directory.CreateTempSubdirectory("broker-tests-").FullName;

    public BrokerOptions Options(TimeSpan? maxAction = null) => new()
    {
        Mock = true,
        DesktopRoot = Path.Combine(Root, "desktop"),
        WorkDirectory = Path.Combine(Root, "work"),
        SessionDirectory = Path.Combine(Root, "session"),
        MaxActionDuration = maxAction ?? TimeSpan.FromSeconds(30),
    };

    /// <summary>A broker whose verifier reads the signer's key set directly.</summary>
    public BrokerApp App() =>
        BrokerApp.Create(Options(), NullLoggerFactory.Instance, fetchJwks: _ => Task.FromResult(Signer.JwksJson));

    /// <summary>An execute message for one step, granted by <paramref name="signer"/> (the fixture's by default).</summary>
    public Nodes Message(string capability, string args = "{}", Guid? task = null, Guid? user = null,
        string? grantCapability = null, TimeSpan? grantLife = null, TimeSpan? deadline = null, bool noGrant = false,
        GrantSigner? signer = null)
    {
        var spec = new GrantSpec(task ?? Guid.NewGuid(), Guid.NewGuid(), Tenant, user ?? User, capability,
            System.Text.Json.Nodes.JsonNode.Parse(args)!.AsObject());
        var now = DateTimeOffset.UtcNow;
        var grant = noGrant ? null : (signer ?? Signer).Mint(spec with { Capability = grantCapability ?? capability },
            now + (grantLife ?? TimeSpan.FromMinutes(2)));
        var message = HostStandIn.Program.Execute(spec, grant, now + (deadline ?? TimeSpan.FromSeconds(30)));
        return new Nodes(message, PrivenexJson.Deserialize<IpcRequest>(message["request"]!));
    }

    public sealed record Nodes(System.Text.Json.Nodes.JsonObject Message, IpcRequest Request);

    public static int FreePort()
    {
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return ((IPEndPoint)l.LocalEndpoint).Port;
    }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
