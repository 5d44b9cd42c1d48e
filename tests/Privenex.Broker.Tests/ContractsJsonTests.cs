/*
 * Pins the wire contract enforced by PrivenexJson. Unknown or duplicate members, wrong JSON types
 * and quoted numbers are refused. Timestamps are written in UTC and must carry an offset to be
 * read, and enums travel as strings.
 */
using System.Text.Json;
using Privenex.Contracts;

namespace Privenex.Broker.Tests;

public class ContractsJsonTests
{
    /// <summary>
    /// %EXTRA% is replaced with text appended just before the closing brace.
    /// </summary>
    private const string Request = """
        {"protocolVersion":"1.0","requestId":"00112233-4455-6677-8899-aabbccddeeff",
         "correlationId":"00112233-4455-6677-8899-aabbccddeef0","actionId":"00112233-4455-6677-8899-aabbccddeef1",
         "taskId":"00112233-4455-6677-8899-aabbccddeef2","tenantId":"00112233-4455-6677-8899-aabbccddeef3",
         "userId":"00112233-4455-6677-8899-aabbccddeef4","capability":"folder.list","grant":"g",
         "deadlineUtc":"2026-12-18T10:00:00Z"%EXTRA%}
        """;

    [Theory]
    [InlineData(",\"extra\":1")]                        // unknown member
    [InlineData(",\"grant\":\"again\"")]                 // duplicate key
    [InlineData(",\"traceparent\":5")]                   // number where a string belongs
    public void Requests_outside_the_contract_are_refused(string extra)
    {
        // Unknown members, duplicate keys and a number in place of a string are each refused.
        Assert.ThrowsAny<JsonException>(() => PrivenexJson.Deserialize<IpcRequest>(Request.Replace("%EXTRA%", extra)));
    }

    [Fact]
    public void Quoted_numbers_are_refused()
    {
        Assert.ThrowsAny<JsonException>(() => PrivenexJson.Deserialize<LocalEntry>(
            """{"name":"a","type":"file","sizeBytes":"12","modifiedAt":null}"""));
    }

    [Fact]
    public void Timestamps_are_written_as_utc_with_trailing_zeros_dropped()
    {
        // 12:00:00.500 at +02:00 is 10:00:00.500 UTC, written with the trailing zeros dropped as
        // .5, and a whole second drops the fraction entirely.
        var plusTwo = new DateTimeOffset(2026, 12, 18, 12, 0, 0, 500, TimeSpan.FromHours(2));
        Assert.Equal("2026-12-18T10:00:00.5Z", UtcTimestampConverter.Format(plusTwo));
        Assert.Equal("\"2026-12-18T10:00:00Z\"", PrivenexJson.Serialize(plusTwo.AddMilliseconds(-500)));
        Assert.ThrowsAny<JsonException>(() => PrivenexJson.Deserialize<IpcEvidence>(
            """{"contentHash":"h","source":"s","summary":"x","capturedAt":"not a time"}"""));
        // A time without an offset or Z is refused rather than assumed to be UTC.
        Assert.ThrowsAny<JsonException>(() => PrivenexJson.Deserialize<IpcEvidence>(
            """{"contentHash":"h","source":"s","summary":"x","capturedAt":"2026-12-18T10:00:00"}"""));
    }

    [Fact]
    public void Enums_go_over_the_wire_as_strings_and_numbers_are_refused()
    {
        var error = new IpcError(IpcErrorCode.GrantMissing, "m", false);
        // Error codes are written in snake case while VerificationStatus keeps its member name,
        // and the error survives a round trip unchanged.
        Assert.Equal("""{"code":"grant_missing","message":"m","retryable":false}""", PrivenexJson.Serialize(error));
        Assert.Equal(error, PrivenexJson.Deserialize<IpcError>(PrivenexJson.Serialize(error)));
        Assert.Equal("\"Passed\"", PrivenexJson.Serialize(VerificationStatus.Passed));
        // A numeric enum value is refused.
        Assert.ThrowsAny<JsonException>(() => PrivenexJson.Deserialize<IpcVerification>("""{"status":0,"checks":[]}"""));
    }
}
