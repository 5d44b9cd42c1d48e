using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Json.Schema;

namespace Privenex.Broker;

/// <summary>The outcome of checking one message against its schema.</summary>
public sealed record SchemaValidation(bool IsValid, IReadOnlyList<string> Errors);

/// <summary>
/// The JSON schemas the broker checks messages against, one file per schema id
/// (<c>schemas/&lt;id&gt;.json</c> beside the program): the execute envelope, <c>IpcResponse</c>,
/// and <c>args.&lt;capability&gt;</c> for each capability's arguments. An unknown id never validates.
/// </summary>
public static class ContractSchemas
{
    public const string ExecuteMessage = "ExecuteMessage";

    private static readonly EvaluationOptions Evaluation = new() { OutputFormat = OutputFormat.List, RequireFormatValidation = true };
    private static readonly ConcurrentDictionary<string, JsonSchema?> Cache = new(StringComparer.Ordinal);

    public static string Directory { get; } = Path.Combine(AppContext.BaseDirectory, "schemas");

    public static SchemaValidation Validate(string schemaId, JsonNode? node)
    {
        var schema = Cache.GetOrAdd(schemaId, Load);
        if (schema is null)
        {
            return new SchemaValidation(false, ["unknown_schema"]);
        }
        using var doc = JsonDocument.Parse(node?.ToJsonString() ?? "null");
        var result = schema.Evaluate(doc.RootElement, Evaluation);
        return result.IsValid
            ? new SchemaValidation(true, [])
            : new SchemaValidation(false, (result.Details ?? [result])
                .Where(d => d.Errors is { Count: > 0 })
                .SelectMany(d => d.Errors!.Select(e => $"{d.InstanceLocation}: {e.Key}"))
                .DefaultIfEmpty("invalid").ToArray());
    }

    /// <summary>The schema's text, as a node, for a change at start (see <see cref="Replace"/>).</summary>
    public static JsonNode Read(string schemaId) =>
        JsonNode.Parse(File.ReadAllText(PathOf(schemaId) ?? throw new ArgumentException("Not a schema id.", nameof(schemaId))))!;

    /// <summary>Swaps in a changed schema for this run, e.g. an enum filled from the adapters.</summary>
    public static void Replace(string schemaId, JsonNode schema) => Cache[schemaId] = Build(schema.ToJsonString());

    private static JsonSchema? Load(string schemaId) =>
        PathOf(schemaId) is { } path && File.Exists(path) ? Build(File.ReadAllText(path)) : null;

    // Each schema gets a registry of its own, so reloading one never clashes on its $id.
    private static JsonSchema Build(string text) =>
        JsonSchema.FromText(text, new BuildOptions { SchemaRegistry = new SchemaRegistry() });

    // Ids are plain names; anything path-like names no schema file.
    private static string? PathOf(string schemaId) =>
        schemaId.IndexOfAny(['/', '\\']) >= 0 || schemaId.Contains("..") ? null : Path.Combine(Directory, schemaId + ".json");
}
