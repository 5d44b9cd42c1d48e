using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Privenex.Broker.Grants;
using Privenex.Broker.Sdk;
using Privenex.Contracts;
using Microsoft.Extensions.Logging;

namespace Privenex.Broker;

/// <summary>
/// Policy engine: receives an execute request, verifies grant, dispatches to adapter, and verifies
/// the result. Handles time, sessions, resource release.
/// </summary>
public sealed class ExecutionDispatcher
{
    /// <summary>The one capability the grant flow unlocks for launching arbitrary apps.</summary>
    private const string LaunchCapability = "app.launch.approved";

    /// <summary>Close happens in the Host Service (current user). Session-targeted close uses the
    /// same adapter as the task's app; task-less close (desktop prompts) uses the user adapter.</summary>
    private const string CloseCapability = "window.close";

    private readonly CapabilityRegistry _registry;
    private readonly GrantVerifier _verifier;
    private readonly SessionStore _sessions;
    private readonly BrokerOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger _log;

    /// <summary>
    /// Liveness probe for reconciliation. Injected for tests; defaults to the window liveness check.
    /// </summary>
    private readonly Func<SessionHandle, bool> _isAlive;

    public ExecutionDispatcher(CapabilityRegistry registry, GrantVerifier verifier, SessionStore sessions,
        BrokerOptions options, TimeProvider time, ILogger<ExecutionDispatcher> log,
        Func<SessionHandle, bool>? isAlive = null)
    {
        _registry = registry;
        _verifier = verifier;
        _sessions = sessions;
        _options = options;
        _time = time;
        _log = log;
        _isAlive = isAlive ?? WindowLiveness.IsAlive;
    }

    /// <summary>Exposed through status for reconciliation reporting.</summary>
    public SessionStore Sessions => _sessions;

    /// <summary>
    /// Execute with overall deadline and cancellation. Never throws; returns a contract-valid
    /// response for every input (unknown capability, bad grant or args, timeout, adapter fault).
    /// </summary>
    public async Task<IpcResponse> ExecuteAsync(IpcRequest req, CancellationToken cancellationToken)
    {
        // Server span for this request; carries the Host's trace context. Outcome is tagged just
        // before the response is returned. No-op when no listener is attached.
        var sw = Stopwatch.StartNew();
        using var activity = BrokerTelemetry.Source.StartActivity(
            "broker.execute", ActivityKind.Server, BrokerTelemetry.ParentFor(req));
        activity?.SetTag("privenex.task_id", req.TaskId.ToString());
        activity?.SetTag("privenex.action_id", req.ActionId.ToString());
        activity?.SetTag("privenex.request_id", req.RequestId.ToString());
        activity?.SetTag("privenex.capability", req.Capability);

        // Every execute-path log line carries these, so trace/action grouping doesn't rely
        // on per-call-site placement.
        using var scope = _log.BeginScope(new Dictionary<string, object?>
        {
            ["correlationId"] = req.CorrelationId,
            ["requestId"] = req.RequestId,
            ["taskId"] = req.TaskId,
            ["actionId"] = req.ActionId,
            ["capability"] = req.Capability,
        });

        Log.ExecuteReceived(_log);

        IpcResponse response;
        try
        {
            response = await ExecuteCoreAsync(req, sw, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            response = Build(req, IpcOutcome.Failed, IpcErrorCode.Cancelled, Messages.For(IpcErrorCode.Cancelled),
                retryable: false, VerificationStatus.Unknown, [], null, null, sw);
        }
        catch (Exception ex)
        {
            Log.AdapterCrashed(_log, ex.GetType().FullName, ex.HResult);
            response = Build(req, IpcOutcome.Failed, IpcErrorCode.Internal, Messages.For(IpcErrorCode.Internal),
                retryable: false, VerificationStatus.Unknown, [], null, null, sw);
        }

        // Last line of defence: never emit a message that fails its own contract.
        var schema = ContractSchemas.Validate(nameof(IpcResponse),
            PrivenexJson.SerializeToNode(response));
        if (!schema.IsValid)
        {
            Log.ResponseContractViolation(_log);
            response = Build(req, IpcOutcome.Failed, IpcErrorCode.Internal,
                "Something went wrong on this PC.",
                retryable: false, VerificationStatus.Unknown, [], null, null, sw);
        }

        BrokerTelemetry.RecordOutcome(activity, response);
        Log.ExecuteCompleted(_log, response.Outcome, response.Error?.Code,
            response.Verification.Status, response.DurationMs, response.Evidence?.ContentHash);
        return response;
    }

    private async Task<IpcResponse> ExecuteCoreAsync(IpcRequest req, Stopwatch sw, CancellationToken cancellationToken)
    {
        // ── Grant verification first: a client must prove it may perform this capability ──
        var definition = _registry.Find(req.Capability);
        if (definition is null)
        {
            return Reject(req, IpcErrorCode.UnsupportedCapability, sw);
        }

        // Disposed in finally so the grant span ends even when verification throws.
        var grantActivity = BrokerTelemetry.Source.StartActivity("broker.grant.verify", ActivityKind.Internal);
        GrantVerification verification;
        try
        {
            verification = await _verifier.VerifyAsync(req, cancellationToken).ConfigureAwait(false);
            grantActivity?.SetTag("privenex.stage", "grant");
            if (!verification.Ok) grantActivity?.SetTag("privenex.error_code", IpcErrorCodes.ToWire(verification.Code!.Value));
            grantActivity?.SetStatus(verification.Ok ? ActivityStatusCode.Ok : ActivityStatusCode.Error);
        }
        finally
        {
            grantActivity?.Dispose();
        }
        if (!verification.Ok)
        {
            Log.GrantRejected(_log, verification.Code!.Value, verification.Reason);
            return Reject(req, verification.Code!.Value, sw);
        }

        var claims = verification.Claims!;

        // ── Arguments must exactly match the pinned schema. ──
        var args = claims.Args.DeepClone().AsObject();
        var argsValidation = ContractSchemas.Validate(definition.ArgsSchemaId, args);
        if (!argsValidation.IsValid)
        {
            Log.ArgsRejected(_log, argsValidation.Errors.Count);
            return Reject(req, IpcErrorCode.ArgsInvalid, sw);
        }

        var now = _time.GetUtcNow();
        if (req.DeadlineUtc <= now)
        {
            return Reject(req, IpcErrorCode.TimedOut, sw, retryable: true);
        }

        // Settle any sessions whose windows are gone so target resolution and status are accurate.
        _sessions.PruneDead(_isAlive);

        // Session-targeted actions run against the session's own adapter.
        // Ownership is checked first so a foreign handle is never echoed in the adapter error.
        // Non-targeting capabilities know no session; they claim this task's key space.
        var targetTask = req.TaskId;
        // Recording this task's owner before any ownership check means a task's first request
        // claims it; later requests from another tenant or user fail IsOwnedBy when they target it
        // through ofTask.
        _sessions.RecordOwner(req.TaskId, req.TenantId, req.UserId);
        var ofTask = args["ofTask"] as JsonValue;
        // A client-supplied ofTask redirects targeting to another task's sessions, so ownership by
        // tenant and user must hold before any session of that task is used; session-opening
        // capabilities ignore ofTask and stay on their own task.
        if (ofTask is not null && !CapabilityRegistry.SessionOpening.Contains(req.Capability))
        {
            targetTask = Guid.Parse(ofTask.GetValue<string>());
            if (!_sessions.IsOwnedBy(targetTask, req.TenantId, req.UserId))
            {
                return Reject(req, IpcErrorCode.OwnershipMismatch, sw);
            }
        }
        var sessions = _sessions.ForTask(targetTask);

        IAdapter? adapter;
        if (req.Capability == LaunchCapability)
        {
            // Catalogue apps: the app id selects the adapter, which validates it against its list.
            var appId = args["appId"]!.GetValue<string>();
            adapter = _registry.AdapterForApp(appId);
        }
        else if (CapabilityRegistry.CapabilityRouted.Contains(req.Capability))
        {
            adapter = _registry.AdapterForOpener(req.Capability); // launch, open files, find files, find-and-open
        }
        else if (CapabilityRegistry.UserWindowCapable.Contains(req.Capability)
            && args["sessionKey"] is null)
        {
            // A user-window request without sessionKey has no session to resolve, so an ofTask
            // here is contradictory and rejected.
            if (args["ofTask"] is not null)
            {
                return Reject(req, IpcErrorCode.ArgsInvalid, sw);
            }
            adapter = _registry.AdapterForUserWindows();
        }
        else
        {
            // Reached only when the schema makes sessionKey present for this capability; an
            // unknown key in this task is answered as an ownership mismatch so no other task's
            // session is revealed.
            var sessionKey = args["sessionKey"]!.GetValue<string>();
            if (!sessions.TryGet(sessionKey, out var session))
            {
                return Reject(req, IpcErrorCode.OwnershipMismatch, sw);
            }
            adapter = _registry.AdapterById(session!.AdapterId);
        }

        // Effective authority is the intersection of the grant's scope, what the target
        // session supports, and what this adapter actually implements.
        if (adapter is not null && !adapter.Capabilities.Contains(req.Capability)
            && !CapabilityRegistry.SessionOpening.Contains(req.Capability))
        {
            return Reject(req, IpcErrorCode.ArgsInvalid, sw);
        }

        // Reached for session-opening capabilities the adapter does not list, and for a null
        // adapter from any lookup; both are retryable because a later attempt may find the adapter
        // present.
        if (adapter is null || !adapter.Capabilities.Contains(req.Capability))
        {
            return Reject(req, IpcErrorCode.AdapterUnavailable, sw, retryable: true);
        }

        // One-time use: a grant authorises exactly one execution.
        if (!_verifier.TryConsume(claims))
        {
            Log.GrantRejected(_log, IpcErrorCode.GrantReplayed, "jti_used");
            return Reject(req, IpcErrorCode.GrantReplayed, sw);
        }

        // Broker-side timeout: an adapter call that outlives the request deadline (capped at the
        // maximum action duration) is cancelled and reported as timed out.
        var remaining = req.DeadlineUtc - now;
        if (remaining > _options.MaxActionDuration)
        {
            remaining = _options.MaxActionDuration;
        }
        // The deadline source uses the injected TimeProvider so tests can advance time without
        // waiting.
        using var deadlineCts = new CancellationTokenSource(remaining, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, deadlineCts.Token);
        var adapterInfo = new AdapterInfo(adapter.Id, adapter.Version);
        // Argument values derive only from the already-schema-validated grant claims.
        var invocation = new AdapterInvocation(
            req.TaskId, req.ActionId, req.CorrelationId, req.Capability, args, sessions,
            Path.Combine(_options.WorkDirectory, req.TaskId.ToString("N")));

        Log.AdapterDispatch(_log, adapter.Id, adapter.Version);

        using var adapterActivity = BrokerTelemetry.Source.StartActivity("adapter.execute", ActivityKind.Internal);
        adapterActivity?.SetTag("privenex.adapter", adapter.Id);
        adapterActivity?.SetTag("privenex.capability", req.Capability);
        try
        {
            var outcome = await adapter.ExecuteAsync(invocation, linked.Token).WaitAsync(linked.Token).ConfigureAwait(false);
            adapterActivity?.SetStatus(ActivityStatusCode.Ok);
            // Stopped before the verification span starts so adapter time does not include
            // verification bookkeeping.
            adapterActivity?.Stop();
            using (var verActivity = BrokerTelemetry.Source.StartActivity("broker.verification", ActivityKind.Internal))
            {
                // The enum's JSON form is a quoted string; quotes are trimmed so the tag holds the
                // bare wire name.
                verActivity?.SetTag("privenex.verification", PrivenexJson.Serialize<VerificationStatus>(outcome.Status).Trim('"'));
                verActivity?.SetTag("privenex.checks_total", outcome.Checks.Count);
                verActivity?.SetTag("privenex.checks_passed", outcome.Checks.Count(c => c.Passed));
                verActivity?.SetStatus(outcome.Status == VerificationStatus.Passed ? ActivityStatusCode.Ok : ActivityStatusCode.Error);
            }
            if (outcome.Status != VerificationStatus.Passed)
            {
                return Build(req, IpcOutcome.Failed, IpcErrorCode.VerificationFailed,
                    Messages.For(IpcErrorCode.VerificationFailed), retryable: false,
                    outcome.Status, outcome.Checks, outcome.Evidence, adapterInfo, sw);
            }

            // Shared content leaves the broker only when the args explicitly ask for "excerpts";
            // any other value, or no share field, yields null.
            var share = args["share"] is JsonValue s && s.TryGetValue(out string? shareValue) && shareValue == "excerpts";
            return Build(req, IpcOutcome.Succeeded, null, null, retryable: false,
                outcome.Status, outcome.Checks, outcome.Evidence, adapterInfo, sw) with
            {
                LocalData = outcome.LocalData,
                SharedContent = share ? outcome.SharedContent : null
            };
        }
        catch (AdapterException ex)
        {
            adapterActivity?.SetTag("privenex.error_code", IpcErrorCodes.ToWire(ex.Code));
            adapterActivity?.SetStatus(ActivityStatusCode.Error);
            Log.AdapterFailed(_log, ex.Code, ex.Retryable);
            return Build(req, IpcOutcome.Failed, ex.Code, ex.Message, ex.Retryable,
                ex.Verification, ex.Checks, null, adapterInfo, sw);
        }
        catch (OperationCanceledException) when (deadlineCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            return Build(req, IpcOutcome.Failed, IpcErrorCode.TimedOut, Messages.For(IpcErrorCode.TimedOut),
                retryable: definition.Idempotent, // a timed-out step may not have run; a retry may help
                VerificationStatus.Unknown, [], null, adapterInfo, sw);
        }
        catch (OperationCanceledException)
        {
            return Build(req, IpcOutcome.Failed, IpcErrorCode.Cancelled, Messages.For(IpcErrorCode.Cancelled),
                retryable: false, VerificationStatus.Unknown, [], null, adapterInfo, sw);
        }
        catch (Exception ex)
        {
            Log.AdapterCrashed(_log, ex.GetType().FullName, ex.HResult);
            return Build(req, IpcOutcome.Failed, IpcErrorCode.AdapterCrashed,
                Messages.For(IpcErrorCode.AdapterCrashed),
                retryable: false, VerificationStatus.Unknown, [], null, adapterInfo, sw);
        }
    }

    /// <summary>
    /// A request whose inbound validation (schema-level id patterns, full request shape)
    /// failed, but whose routable identity fields are intact and whose message type is
    /// <c>execute</c>. Returns a correctly addressed, contract-valid rejection, or null
    /// when the payload has no recoverable routing identity.
    /// </summary>
    public IpcResponse? RejectMalformed(JsonNode? raw)
    {
        if (raw is not JsonObject o
            || o["type"] is not JsonValue type || type.GetValueKind() != JsonValueKind.String
            || type.GetValue<string>() != "execute"
            || o["request"] is not JsonObject req
            || !TryGuid(req, "requestId", out var requestId)
            || !TryGuid(req, "correlationId", out var correlationId)
            || !TryGuid(req, "actionId", out var actionId))
        {
            return null;
        }

        string? capability = req["capability"] is JsonValue c
            && c.GetValueKind() == JsonValueKind.String ? c.GetValue<string>() : null;
        // A named but unregistered capability is reported as unsupported; a missing or non-string
        // one falls back to a generic invalid request.
        var code = capability is not null && _registry.Find(capability) is null
            ? IpcErrorCode.UnsupportedCapability
            : IpcErrorCode.InvalidReq;

        Log.ExecuteMalformed(_log, requestId, actionId, code);
        return Build(requestId, correlationId, actionId, IpcOutcome.Rejected, code, Messages.For(code),
            retryable: false, VerificationStatus.NotRun, [], null, null, null);
    }

    private static bool TryGuid(JsonObject o, string name, out Guid value)
    {
        value = Guid.Empty;
        // Format "D" accepts only the hyphenated 36-character form, so braces, parentheses or bare
        // 32-digit ids are treated as unrecoverable.
        return o[name] is JsonValue v && v.GetValueKind() == JsonValueKind.String
            && Guid.TryParseExact(v.GetValue<string>(), "D", out value);
    }

    /// <summary>
    /// An expired grant is always retryable, since a new grant can authorise the same step.
    /// </summary>
    public static IpcResponse Reject(IpcRequest req, IpcErrorCode code, Stopwatch? sw = null,
        bool retryable = false) => Build(req, IpcOutcome.Rejected, code, Messages.For(code),
            retryable: retryable || code == IpcErrorCode.GrantExpired,
            VerificationStatus.NotRun, [], null, null, sw);

    private static IpcResponse Build(
        IpcRequest req, IpcOutcome outcome, IpcErrorCode? code, string? message, bool retryable,
        VerificationStatus status, IReadOnlyList<VerificationCheck> checks, IpcEvidence? evidence,
        AdapterInfo? adapter, Stopwatch? sw)
        => Build(req.RequestId, req.CorrelationId, req.ActionId, outcome, code, message, retryable,
            status, checks, evidence, adapter, sw);

    private static IpcResponse Build(
        Guid requestId, Guid correlationId, Guid actionId, IpcOutcome outcome, IpcErrorCode? code,
        string? message, bool retryable, VerificationStatus status,
        IReadOnlyList<VerificationCheck> checks, IpcEvidence? evidence, AdapterInfo? adapter, Stopwatch? sw)
        => new(
            ProtocolVersion: "1.0",
            RequestId: requestId,
            CorrelationId: correlationId,
            ActionId: actionId,
            Outcome: outcome,
            Verification: new IpcVerification(status, checks.Select(c => c with { Detail = Truncate(c.Detail) }).ToArray()),
            Evidence: evidence is null ? null : evidence with { Summary = Truncate(evidence.Summary) },
            Error: code is null
                ? null
                : new IpcError(code.Value, Truncate(message ?? Messages.For(code.Value)), retryable),
            DurationMs: sw?.ElapsedMilliseconds ?? 0,
            Adapter: adapter);

    /// <summary>
    /// Caps text at 500 characters. Example: a 620-character detail keeps its first 500 and drops
    /// 120.
    /// </summary>
    private static string Truncate(string s) => s.Length <= 500 ? s : s[..500];
}

/// <summary>Customer-safe messages (no paths, provider names, titles, file names or arguments).</summary>
public static class Messages
{
    public static string For(IpcErrorCode code) => code switch
    {
        IpcErrorCode.GrantMissing => "This step was not properly authorised, so I didn't run it.",
        IpcErrorCode.GrantExpired => "The authorization for this step has expired.",
        IpcErrorCode.GrantReplayed => "This step's authorization was already used, so I didn't run it again.",
        IpcErrorCode.ActionMismatch => "This step didn't match what was approved, so I didn't run it.",
        IpcErrorCode.UnsupportedCapability => "This PC doesn't support that kind of step.",
        IpcErrorCode.ArgsInvalid => "The details for this step weren't valid.",
        IpcErrorCode.TimedOut => "This step ran out of time.",
        IpcErrorCode.OwnershipMismatch => "The document for this step is no longer open.",
        IpcErrorCode.AdapterUnavailable => "The app needed for this step isn't available right now.",
        IpcErrorCode.AdapterCrashed => "The app didn't respond as expected.",
        IpcErrorCode.VerificationFailed => "I couldn't confirm the step worked.",
        IpcErrorCode.Cancelled => "This step was stopped.",
        IpcErrorCode.InvalidReq => "This step wasn't in a format I can run.",
        _ => "Something went wrong on this PC.",
    };
}
