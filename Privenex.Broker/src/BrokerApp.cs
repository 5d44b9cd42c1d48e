using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Privenex.Broker.Grants;
using Privenex.Broker.Sdk;

namespace Privenex.Broker;

/// <summary>
/// The broker's parts, joined: the manifest and schemas, the adapters (Windows or the stand-ins),
/// the registry, the grant verifier and the dispatcher. Main and tests build it the same way.
/// </summary>
public sealed class BrokerApp
{
    public const string Version = "0.1.0";
    public const string LaunchSchemaId = "args.app.launch.approved";

    private BrokerApp(BrokerOptions options, CapabilityRegistry registry, GrantVerifier verifier,
        ExecutionDispatcher dispatcher)
    {
        Options = options;
        Registry = registry;
        Verifier = verifier;
        Dispatcher = dispatcher;
    }

    public BrokerOptions Options { get; }
    public CapabilityRegistry Registry { get; }
    public GrantVerifier Verifier { get; }
    public ExecutionDispatcher Dispatcher { get; }

    /// <param name="fetchJwks">The key-set reader; null reads <see cref="BrokerOptions.JwksUrl"/>.</param>
    public static BrokerApp Create(BrokerOptions options, ILoggerFactory logs, TimeProvider? time = null,
        Func<CancellationToken, Task<string>>? fetchJwks = null)
    {
        time ??= TimeProvider.System;
        var manifest = LoadManifest();
        var (adapters, isAlive) = BrokerAdapters.Create(options, logs, time);
        // The launch schema's app ids are the catalogue's, so the two never drift apart.
        var appIds = adapters.SelectMany(a => a.LaunchableAppIds).ToArray();
        if (appIds.Length > 0)
        {
            var schema = ContractSchemas.Read(LaunchSchemaId);
            schema["properties"]!["appId"]!["enum"] = new JsonArray([.. appIds.Select(id => JsonValue.Create(id))]);
            ContractSchemas.Replace(LaunchSchemaId, schema);
        }
        var registry = new CapabilityRegistry(manifest, adapters);
        var verifier = new GrantVerifier(options, time, logs.CreateLogger<GrantVerifier>(), fetchJwks);
        var dispatcher = new ExecutionDispatcher(registry, verifier, new SessionStore(), options, time,
            logs.CreateLogger<ExecutionDispatcher>(), isAlive);
        return new BrokerApp(options, registry, verifier, dispatcher);
    }

    public static CapabilityManifest LoadManifest() =>
        CapabilityManifest.Parse(File.ReadAllText(Path.Combine(ContractSchemas.Directory, "capabilities.json")));
}
