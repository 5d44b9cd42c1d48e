/*
 * Declares the broker's structured log events through the LoggerMessage source generator, which
 * supplies the bodies of these partial methods. Each attribute fixes an event id, a level and a
 * template, and each placeholder is filled by the method parameter of the same name. Event ids are
 * grouped by tens: broker lifecycle, connection, execute, validation, adapter, key set and span
 * events. The generated code checks whether the level is enabled before formatting anything.
 */
using Microsoft.Extensions.Logging;
using Privenex.Contracts;

namespace Privenex.Broker;

/// <summary>
/// Single-line structured message templates.
/// </summary>
internal static partial class Log
{
    /// <summary>
    /// Event ids must stay unique within this class, since the generator warns when two methods
    /// share one.
    /// </summary>
    [LoggerMessage(1, LogLevel.Information, "broker.started {Version} {SessionFile} {Mock}")]
    public static partial void Started(ILogger log, string version, string sessionFile, bool mock);

    [LoggerMessage(2, LogLevel.Information, "broker.stopping")]
    public static partial void Stopping(ILogger log);

    [LoggerMessage(3, LogLevel.Information, "broker.stopped")]
    public static partial void Stopped(ILogger log);

    /// <summary>
    /// Capabilities and adapters arrive as strings that the caller has already formatted, so each
    /// is logged as a single value.
    /// </summary>
    [LoggerMessage(4, LogLevel.Information, "broker.listening {PipeName} {Capabilities} {Adapters}")]
    public static partial void Listening(ILogger log, string pipeName, string capabilities, string adapters);

    [LoggerMessage(10, LogLevel.Information, "connection.ready")]
    public static partial void ConnectionReady(ILogger log);

    [LoggerMessage(11, LogLevel.Warning, "connection.handshake_failed {Outcome}")]
    public static partial void HandshakeFailed(ILogger log, string outcome);

    [LoggerMessage(12, LogLevel.Warning, "connection.protocol_error {Reason}")]
    public static partial void ProtocolError(ILogger log, string reason);

    [LoggerMessage(13, LogLevel.Information, "connection.closed")]
    public static partial void ConnectionClosed(ILogger log);

    [LoggerMessage(14, LogLevel.Warning, "connection.result_undelivered")]
    public static partial void ResultUndelivered(ILogger log);

    [LoggerMessage(20, LogLevel.Information, "execute.received")]
    public static partial void ExecuteReceived(ILogger log);

    /// <summary>
    /// A null code is still bound to its placeholder, so successful and failed executions share one
    /// template. Enum arguments are logged by name.
    /// </summary>
    [LoggerMessage(21, LogLevel.Information, "execute.completed {Outcome} {Code} {Verification} {DurationMs} {EvidenceHash}")]
    public static partial void ExecuteCompleted(
        ILogger log, IpcOutcome outcome, IpcErrorCode? code, VerificationStatus verification,
        long durationMs, string evidenceHash);

    [LoggerMessage(22, LogLevel.Error, "execute.response_contract_violation")]
    public static partial void ResponseContractViolation(ILogger log);

    /// <summary>
    /// Only the two identifiers and the error code are recorded, not the request body.
    /// </summary>
    [LoggerMessage(23, LogLevel.Warning, "execute.malformed {RequestId} {ActionId} {Code}")]
    public static partial void ExecuteMalformed(ILogger log, Guid requestId, Guid actionId, IpcErrorCode code);

    [LoggerMessage(30, LogLevel.Warning, "grant.rejected {Code} {Reason}")]
    public static partial void GrantRejected(ILogger log, IpcErrorCode code, string reason);

    /// <summary>
    /// Only the number of argument errors is logged, not their text.
    /// </summary>
    [LoggerMessage(31, LogLevel.Warning, "args.rejected {ErrorCount}")]
    public static partial void ArgsRejected(ILogger log, int errorCount);

    [LoggerMessage(40, LogLevel.Information, "adapter.dispatch {AdapterId} {AdapterVersion}")]
    public static partial void AdapterDispatch(ILogger log, string adapterId, string adapterVersion);

    [LoggerMessage(41, LogLevel.Warning, "adapter.failed {Code} {Retryable}")]
    public static partial void AdapterFailed(ILogger log, IpcErrorCode code, bool retryable);

    /// <summary>
    /// Only the exception's type name and HResult are logged, not its message or stack trace.
    /// </summary>
    [LoggerMessage(42, LogLevel.Error, "adapter.crashed {ExceptionType} {HResult}")]
    public static partial void AdapterCrashed(ILogger log, string exceptionType, int hResult);

    /// <summary>
    /// Id 5 falls in the broker lifecycle range even though it is declared among the adapter
    /// events.
    /// </summary>
    [LoggerMessage(5, LogLevel.Information, "broker.work_cleanup {Removed}")]
    public static partial void WorkCleanup(ILogger log, int removed);

    /// <summary>
    /// The caller joins the key ids into a single string, and the count is logged beside them.
    /// </summary>
    [LoggerMessage(50, LogLevel.Information, "jwks.loaded {KeyCount} {Kids}")]
    public static partial void JwksLoaded(ILogger log, int keyCount, string kids);

    [LoggerMessage(51, LogLevel.Warning, "jwks.fetch_failed {Reason}")]
    public static partial void JwksFetchFailed(ILogger log, string reason);

    [LoggerMessage(52, LogLevel.Warning, "jwks.unavailable_at_startup")]
    public static partial void JwksUnavailableAtStartup(ILogger log);

    // ---- Span lifecycle. ----

    [LoggerMessage(60, LogLevel.Information,
        "span.ended {SpanName} {TraceId} {SpanId} {ParentSpanId} {DurationMs} {SpanStatus} {Tags}")]
    public static partial void SpanEnded(
        ILogger log, string spanName, string traceId, string spanId, string parentSpanId,
        long durationMs, string spanStatus, string tags);
}
