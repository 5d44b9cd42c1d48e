// Stands in for the Host Service (the desktop client) and the cloud grant service: serves the
// grant-signing keys, mints a grant for a step and sends it to the broker, printing the reply.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HostStandIn;

public static class Program
{
    /// <summary>Default tenant, user and task, so steps sent one after another share one task.</summary>
    public static readonly Guid DefaultTenant = Guid.Parse("11111111-1111-4111-8111-111111111111");
    public static readonly Guid DefaultUser = Guid.Parse("22222222-2222-4222-8222-222222222222");
    public static readonly Guid DefaultTask = Guid.Parse("33333333-3333-4333-8333-333333333333");

    private const string Usage = """
        usage:
          keys    [--port N] [--key-file F]                   serve the signing keys on 127.0.0.1 (port: --port, PRIVENEX_KEYS_PORT, 5077)
          status  [--session-file F]                           ask the broker for its status
          execute --capability C [--args JSON] [--task GUID|new] [--tenant GUID] [--user GUID]
                  [--deadline-seconds N] [--grant-seconds N] [--grant-capability C] [--no-grant] [--twice]
                  [--key-file F] [--session-file F]            mint a grant and run one step
          raw     --json JSON [--session-file F]               send one message as it is
        """;

    public static async Task<int> Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        var opts = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 1; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            opts[args[i][2..]] = args[i] is "--no-grant" or "--twice" || i + 1 >= args.Length ? "true" : args[++i];
        }
        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Cancel();
        };
        var keyFile = opts.GetValueOrDefault("key-file") ?? GrantSigner.DefaultKeyFile;
        var sessionFile = opts.GetValueOrDefault("session-file") ?? BrokerClient.DefaultSessionFile;

        switch (args[0])
        {
            case "keys":
                var port = int.Parse(opts.GetValueOrDefault("port")
                    ?? Environment.GetEnvironmentVariable("PRIVENEX_KEYS_PORT") ?? "5077");
                using (var service = new KeyService(GrantSigner.FromFile(keyFile), port))
                {
                    var run = service.RunAsync(stop.Token);
                    Console.WriteLine($"serving the signing keys at {service.Url} (Ctrl-C stops)");
                    await run.ConfigureAwait(false);
                }
                return 0;
            case "status":
                return await SendAsync(sessionFile, [new JsonObject { ["type"] = "status" }], stop.Token).ConfigureAwait(false);
            case "raw":
                return await SendAsync(sessionFile, [JsonNode.Parse(opts["json"])!], stop.Token).ConfigureAwait(false);
            case "execute":
                var message = ExecuteMessage(GrantSigner.FromFile(keyFile), opts);
                return await SendAsync(sessionFile, opts.ContainsKey("twice") ? [message, message.DeepClone()] : [message],
                    stop.Token).ConfigureAwait(false);
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }
    }

    /// <summary>An execute message for the step the options name, with a grant minted for it.</summary>
    public static JsonObject ExecuteMessage(GrantSigner signer, IReadOnlyDictionary<string, string> opts)
    {
        var capability = opts["capability"];
        var task = opts.GetValueOrDefault("task") is { } t ? t == "new" ? Guid.NewGuid() : Guid.Parse(t) : DefaultTask;
        var spec = new GrantSpec(task, Guid.NewGuid(),
            opts.GetValueOrDefault("tenant") is { } tn ? Guid.Parse(tn) : DefaultTenant,
            opts.GetValueOrDefault("user") is { } u ? Guid.Parse(u) : DefaultUser,
            capability, JsonNode.Parse(opts.GetValueOrDefault("args") ?? "{}")!.AsObject());
        var now = DateTimeOffset.UtcNow;
        // A grant may be minted for another capability than the one asked for, to see a mismatch refused.
        var grant = opts.ContainsKey("no-grant") ? null : signer.Mint(
            spec with { Capability = opts.GetValueOrDefault("grant-capability") ?? capability },
            now.AddSeconds(int.Parse(opts.GetValueOrDefault("grant-seconds") ?? "120")));
        return Execute(spec, grant, now.AddSeconds(int.Parse(opts.GetValueOrDefault("deadline-seconds") ?? "30")));
    }

    public static JsonObject Execute(GrantSpec spec, string? grant, DateTimeOffset deadline) => new()
    {
        ["type"] = "execute",
        ["request"] = new JsonObject
        {
            ["protocolVersion"] = "1.0",
            ["requestId"] = Guid.NewGuid().ToString("D"),
            ["correlationId"] = Guid.NewGuid().ToString("D"),
            ["actionId"] = spec.ActionId.ToString("D"),
            ["taskId"] = spec.TaskId.ToString("D"),
            ["tenantId"] = spec.TenantId.ToString("D"),
            ["userId"] = spec.UserId.ToString("D"),
            ["capability"] = spec.Capability,
            ["grant"] = grant,
            ["deadlineUtc"] = deadline.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", System.Globalization.CultureInfo.InvariantCulture),
        },
    };

    private static async Task<int> SendAsync(string sessionFile, IEnumerable<JsonNode> messages, CancellationToken ct)
    {
        await using var client = await BrokerClient.ConnectAsync(sessionFile, ct).ConfigureAwait(false);
        foreach (var message in messages)
        {
            var reply = await client.SendAsync(message, ct).ConfigureAwait(false);
            Console.WriteLine(reply?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? "(the broker closed the connection)");
            if (reply is null) return 1;
        }
        return 0;
    }
}
