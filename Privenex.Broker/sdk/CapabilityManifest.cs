using Privenex.Contracts;

namespace Privenex.Broker.Sdk;

/// <summary>One allowed capability: the schema its arguments must match, and whether a retry is safe.</summary>
public sealed record CapabilityDefinition(string Id, string ArgsSchemaId, bool Idempotent);

/// <summary>
/// The contract allow-list: the only capabilities the broker runs, in manifest order.
/// </summary>
public sealed class CapabilityManifest
{
    private readonly IReadOnlyList<CapabilityDefinition> _capabilities;
    private readonly Dictionary<string, CapabilityDefinition> _byId;

    public CapabilityManifest(IEnumerable<CapabilityDefinition> capabilities)
    {
        _capabilities = capabilities.ToArray();
        _byId = _capabilities.ToDictionary(c => c.Id, StringComparer.Ordinal);
    }

    public IEnumerable<CapabilityDefinition> Capabilities => _capabilities;

    public CapabilityDefinition? Find(string id) => _byId.GetValueOrDefault(id);

    /// <summary>Reads <c>{"capabilities":[{"id","argsSchemaId","idempotent"}]}</c>, strictly.</summary>
    public static CapabilityManifest Parse(string json) =>
        new(PrivenexJson.Deserialize<ManifestFile>(json).Capabilities);

    private sealed record ManifestFile(IReadOnlyList<CapabilityDefinition> Capabilities);
}
