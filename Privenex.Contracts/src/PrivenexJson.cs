/*
 * Holds one frozen, strict serializer configuration with camelCase names, no unknown or duplicate
 * members, no quoted numbers, and a UTC timestamp converter for DateTimeOffset. Raw text is parsed
 * into a JsonNode tree under matching document limits and can then be projected into typed records
 * through the same options. DeepEquals compares two trees by meaning, ignoring object key order
 * and number spelling. An opt-in enum converter rejects integer values.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Privenex.Contracts;

/// <summary>Strict, shared Privenex JSON contract. Unknown fields are rejected on typed deserialization.</summary>
public static class PrivenexJson
{
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    /// <summary>
    /// Node parsing fails on comments, trailing commas or repeated property names, and stops beyond
    /// 64 levels of nesting, the same depth the serializer allows.
    /// </summary>
    public static JsonDocumentOptions DocumentOptions { get; } = new()
    {
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
        MaxDepth = 64,
        AllowDuplicateProperties = false,
    };

    /// <summary>
    /// Lookups on parsed objects match names exactly, so DeepEquals treats "Id" and "id" as
    /// different keys.
    /// </summary>
    public static JsonNodeOptions NodeOptions { get; } = new()
    {
        PropertyNameCaseInsensitive = false,
    };

    private static JsonSerializerOptions CreateOptions()
    {
        // The Web defaults alone would read names case-insensitively and accept numbers given as
        // strings; the settings below turn both off, so "Email" or a quoted "42" fails instead of
        // binding.
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never,
            AllowOutOfOrderMetadataProperties = true,
            AllowDuplicateProperties = false,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            NumberHandling = JsonNumberHandling.Strict,
            RespectNullableAnnotations = true,
            RespectRequiredConstructorParameters = true,
            MaxDepth = 64,
            Converters = { new UtcTimestampConverter() },
        };
        // Freezing adds the default resolver when none is set and makes any later change throw, so
        // the shared static instance cannot be altered.
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    /// <summary>Durable raw tree. Use for idempotency comparison.</summary>
    public static JsonNode ParseNode(string json) => JsonNode.Parse(json, NodeOptions, DocumentOptions)!;

    public static JsonNode ParseNode(ReadOnlySpan<byte> utf8) =>
        JsonNode.Parse(utf8, NodeOptions, DocumentOptions)!;

    /// <summary>Typed projection from a node. Unknown fields raise <see cref="JsonException" />.</summary>
    public static T Deserialize<T>(JsonNode node) =>
        JsonSerializer.Deserialize<T>(node, Options)
        ?? throw new JsonException($"Null {typeof(T).Name}");

    /// <summary>
    /// A JSON null literal becomes a JsonException naming the target type, such as "Null
    /// DevLoginRequest", rather than a null result.
    /// </summary>
    public static T Deserialize<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Options) ?? throw new JsonException($"Null {typeof(T).Name}");

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static JsonNode SerializeToNode<T>(T value) =>
        JsonSerializer.SerializeToNode(value, Options) ?? throw new JsonException("Null node");

    /// <summary>Semantic equality for committed idempotency bodies (duplicate JSON members are invalid, so key order does not affect this check).</summary>
    public static bool DeepEquals(JsonNode? a, JsonNode? b)
    {
        // A JSON null literal parses to a C# null, so two nulls compare equal here rather than in
        // the value branch.
        if (a is null || b is null)
            return a is null && b is null;

        switch (a)
        {
            case JsonObject objA when b is JsonObject objB:
                // Equal counts plus every key of A being found in B give the same key set, since
                // neither object can repeat a name.
                if (objA.Count != objB.Count)
                    return false;
                foreach (var (key, value) in objA)
                {
                    if (!objB.TryGetPropertyValue(key, out var other))
                        return false;
                    if (!DeepEquals(value, other))
                        return false;
                }

                return true;
            case JsonArray arrA when b is JsonArray arrB:
                if (arrA.Count != arrB.Count)
                    return false;
                for (var i = 0; i < arrA.Count; i++)
                    if (!DeepEquals(arrA[i], arrB[i]))
                        return false;
                return true;
            case JsonValue valA when b is JsonValue valB:
                var kindA = valA.GetValueKind();
                var kindB = valB.GetValueKind();
                // A string "1" and a number 1 differ here because their kinds differ.
                if (kindA != kindB)
                    return false;
                return kindA switch
                {
                    JsonValueKind.String => string.Equals(
                        valA.GetValue<string>(),
                        valB.GetValue<string>(),
                        StringComparison.Ordinal),
                    JsonValueKind.Number => NumberEquals(valA, valB),
                    JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null => true,
                    _ => false,
                };
            // Reached when node types differ, such as an object against an array.
            default:
                return false;
        }
    }

    /// <summary>Numeric equality for semantically identical JSON numbers (e.g. 1.0 vs 1). Invariant culture only.</summary>
    private static bool NumberEquals(JsonValue a, JsonValue b)
    {
        var rawA = a.ToJsonString();
        var rawB = b.ToJsonString();
        if (string.Equals(rawA, rawB, StringComparison.Ordinal))
            return true;
        // Otherwise both texts are parsed as decimal, so 1.0, 1 and 1e0 all equal 1. A number
        // outside decimal range, like 1e30, fails to parse and matches only identical text.
        return decimal.TryParse(rawA, NumberStyles.Float, CultureInfo.InvariantCulture, out var na)
               && decimal.TryParse(rawB, NumberStyles.Float, CultureInfo.InvariantCulture, out var nb)
               && na == nb;
    }
}

/// <summary>RFC 3339 UTC on the wire; <see cref="DateTimeOffset" /> values are normalized to UTC when written.</summary>
public sealed class UtcTimestampConverter : JsonConverter<DateTimeOffset>
{
    /// <summary>
    /// The quoted 'Z' is literal text, so AssumeUniversal is what gives those values a zero offset;
    /// the zzz form keeps the offset it reads.
    /// </summary>
    public override DateTimeOffset Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A JSON null token throws instead of producing a default timestamp. Only the RFC 3339
        // form with "Z" or a ±hh:mm offset is read, so no time is taken as the host's local time.
        if (!DateTimeOffset.TryParseExact(
                reader.GetString() ?? throw new JsonException("Expected timestamp string"),
                ["yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out var value))
        {
            throw new JsonException("Invalid RFC 3339 timestamp");
        }

        return value;
    }

    public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options) =>
        writer.WriteStringValue(Format(value));

    /// <summary>
    /// Offsets are converted to UTC first, so 10:00+02:00 is written as 08:00Z. Trailing zero
    /// fractions are dropped, so half a second writes ".5" and a whole second writes no fraction.
    /// </summary>
    public static string Format(DateTimeOffset value) =>
        value.UtcDateTime.ToString(
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
            CultureInfo.InvariantCulture);
}

/// <summary>Unknown string values and integer values raise <see cref="JsonException" /> on read.</summary>
public sealed class StrictEnumConverter<TEnum> : JsonStringEnumConverter<TEnum>
    where TEnum : struct, System.Enum
{
    /// <summary>
    /// A null naming policy keeps member names as declared instead of camelCasing them.
    /// </summary>
    public StrictEnumConverter()
        : base(namingPolicy: null, allowIntegerValues: false)
    {
    }
}
