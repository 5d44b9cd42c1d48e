using System.Diagnostics;
using Privenex.Contracts;
using Microsoft.Extensions.Logging;

namespace Privenex.Broker;

/// <summary>
/// Broker tracing. A handler's trace: its <see cref="IpcRequest.CorrelationId"/> is the
/// fixed 32-hex trace id, and its optional W3C <see cref="IpcRequest.Traceparent"/> supplies the
/// parent span, so the client's span parents the broker span. An in-process listener writes one
/// `span-ended` log entry per finished span. Only SAFE tags ship:
/// the outcome, verification result, check counts, error code, adapter id, never
/// raw protocol payloads or provider output.
/// </summary>
public static class BrokerTelemetry
{
    /// <summary>The <c>ActivitySource</c> name.</summary>
    public const string SourceName = "Privenex.Broker";

    /// <summary>One handler span.</summary>
    public static readonly ActivitySource Source = new(SourceName, BrokerApp.Version);

    /// <summary>The only tags a span may carry. Any other tag on an activity is dropped from the
    /// logged span.</summary>
    private static readonly HashSet<string> SafeTags = new(StringComparer.Ordinal)
    {
        "privenex.task_id", "privenex.action_id", "privenex.request_id",
        "privenex.capability", "privenex.outcome", "privenex.verification", "privenex.error_code",
        "privenex.retryable", "privenex.adapter", "privenex.checks_total", "privenex.checks_passed",
        "privenex.stage",
    };

    /// <summary>
    /// The trace id for a request: its correlation id as 32 lowercase-hex characters.
    /// </summary>
    public static ActivityTraceId TraceIdFor(Guid correlationId) =>
        ActivityTraceId.CreateFromString(correlationId.ToString("N"));

    /// <summary>
    /// The parent context for a request's span: a valid W3C traceparent whose trace id is the
    /// request's trace becomes the parent (remote), so the client's span and the broker's handler
    /// span share the request's one trace id; otherwise a fresh remote root carrying that trace id.
    /// </summary>
    public static ActivityContext ParentFor(IpcRequest request)
    {
        // A correlation id of 00112233-4455-6677-8899-aabbccddeeff gives the trace id
        // 00112233445566778899aabbccddeeff.
        var traceId = TraceIdFor(request.CorrelationId);
        // A traceparent that fails to parse, or whose trace id differs from the correlation id, is
        // dropped; the span then parents to a synthetic root with a default span id, so the trace
        // id always equals the correlation id.
        return request.Traceparent is { } tp
               && ActivityContext.TryParse(tp, null, isRemote: true, out var parent)
               && parent.TraceId == traceId
            ? parent
            : new ActivityContext(traceId, default, ActivityTraceFlags.Recorded, null, isRemote: true);
    }

    /// <summary>
    /// Start logging finished spans; dispose the token to stop. Every span of the broker's source
    /// is recorded with all its data.
    /// </summary>
    public static IDisposable Listen(ILogger log)
    {
        var listener = new ActivityListener
        {
            ShouldListenTo = s => s.Name == SourceName,
            Sample = static (ref _) =>
                ActivitySamplingResult.AllDataAndRecorded,
            ActivityStopped = a => Log.SpanEnded(
                log, a.DisplayName, a.TraceId.ToHexString(),
                a.SpanId.ToHexString(),
                a.ParentSpanId != default && a.ParentSpanId.ToHexString() != "0000000000000000"
                    ? a.ParentSpanId.ToHexString() : null,
                (long)a.Duration.TotalMilliseconds,
                a.Status == ActivityStatusCode.Error ? "error" : "ok", SafeTagString(a)),
        };
        // The listener is active from this call, and disposing the returned listener removes it.
        ActivitySource.AddActivityListener(listener);
        return listener;
    }

    /// <summary>A span's safe tags, `key=value;key=value`, in insertion order.</summary>
    public static string SafeTagString(Activity activity)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var (key, value) in activity.TagObjects)
        {
            // Tags outside the allow-list and null values are skipped, never written as empty.
            if (!SafeTags.Contains(key) || value is null) continue;
            // Invariant culture keeps numbers and booleans in one form whatever the host's locale.
            var text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
            // Values longer than 100 characters or holding anything beyond ASCII letters, digits
            // and `-`, `.`, `:`, `_` are replaced.
            if (text.Length > 100 || !text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_'))
                text = "[filtered]";
            // The separator goes only between entries, so a span with no safe tags logs an empty
            // string.
            if (sb.Length > 0) sb.Append(';');
            sb.Append(key).Append('=').Append(text);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The handler span's outcome tags: how the request ended, what was verified, how
    /// many checks ran, the adapter that produced it, never the replacement text or artifact
    /// bytes. Safe to call with a null activity, which is ignored.
    /// </summary>
    public static void RecordOutcome(Activity? activity, IpcResponse response)
    {
        if (activity is null) return;
        // The outcome is lowercased so the logged value stays stable whatever the enum member's
        // casing.
        activity.SetTag("privenex.outcome", response.Outcome.ToString().ToLowerInvariant());
        activity.SetTag("privenex.verification",
            PrivenexJson.Serialize(response.Verification.Status).Trim('"'));
        activity.SetTag("privenex.checks_total", response.Verification.Checks.Count);
        activity.SetTag("privenex.checks_passed", response.Verification.Checks.Count(c => c.Passed));
        if (response.Error is { } error)
        {
            activity.SetTag("privenex.error_code", IpcErrorCodes.ToWire(error.Code));
            activity.SetTag("privenex.retryable", error.Retryable);
        }
        if (response.Adapter is { } adapter) activity.SetTag("privenex.adapter", adapter.Id);
        // Any outcome other than Succeeded marks the span as an error, which the listener logs as
        // status "error".
        activity.SetStatus(response.Outcome == IpcOutcome.Succeeded ? ActivityStatusCode.Ok : ActivityStatusCode.Error);
    }
}
