/*
 * Drives the execution dispatcher and message handler directly, without the pipe. It checks that
 * grants, arguments, deadlines, adapter run time and session ownership are enforced before or
 * around an adapter call, and that malformed messages get a reply only when a request id can be
 * read. Most cases use a fresh broker from the shared fixture, so state such as spent grants or
 * launched sessions stays within one test.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using HostStandIn;
using Microsoft.Extensions.Logging.Abstractions;
using Privenex.Broker.Grants;
using Privenex.Broker.Sdk;
using Privenex.Contracts;

namespace Privenex.Broker.Tests;

public class DispatcherRuleTests : IClassFixture<BrokerFixture>
{
    private const string ListDocuments = """{"folder":"documents"}""";
    private readonly BrokerFixture _f;

    public DispatcherRuleTests(BrokerFixture f) => _f = f;

    /// <summary>
    /// Skips the server and pipe, handing the parsed request straight to the dispatcher.
    /// </summary>
    private static Task<IpcResponse> Run(BrokerApp app, BrokerFixture.Nodes step) =>
        app.Dispatcher.ExecuteAsync(step.Request, CancellationToken.None);

    [Theory]
    [InlineData("missing", IpcErrorCode.GrantMissing)]
    [InlineData("foreign_key", IpcErrorCode.GrantMissing)]
    [InlineData("expired", IpcErrorCode.GrantExpired)]
    [InlineData("mismatched", IpcErrorCode.ActionMismatch)]
    [InlineData("replayed", IpcErrorCode.GrantReplayed)]
    public async Task Grants_that_do_not_authorise_this_one_step_are_refused(string grant, IpcErrorCode code)
    {
        var app = _f.App();
        // Each case breaks one grant property. There is no grant, a grant signed by a key the
        // broker never loaded, one that expired five seconds ago, or one minted for folder.open
        // while the step asks for folder.list.
        var step = grant switch
        {
            "missing" => _f.Message("folder.list", ListDocuments, noGrant: true),
            "foreign_key" => _f.Message("folder.list", ListDocuments, signer: new GrantSigner(RSA.Create(2048))),
            "expired" => _f.Message("folder.list", ListDocuments, grantLife: TimeSpan.FromSeconds(-5)),
            "mismatched" => _f.Message("folder.list", ListDocuments, grantCapability: "folder.open"),
            _ => _f.Message("folder.list", ListDocuments),
        };
        // The first use must succeed so that the second use of the same grant is a replay.
        if (grant == "replayed")
        {
            Assert.Equal(IpcOutcome.Succeeded, (await Run(app, step)).Outcome);
        }

        var response = await Run(app, step);

        Assert.Equal(IpcOutcome.Rejected, response.Outcome);
        Assert.Equal(code, response.Error!.Code);
        // Only an expired grant is retryable, and in no case does verification run.
        Assert.Equal(code == IpcErrorCode.GrantExpired, response.Error.Retryable);
        Assert.Equal(VerificationStatus.NotRun, response.Verification.Status);
    }

    [Theory]
    [InlineData("folder.list", """{"folder":"nowhere"}""")]
    [InlineData("app.launch.approved", """{"appId":"notepad","sessionKey":"n"}""")]
    public async Task Arguments_outside_the_capability_schema_are_refused(string capability, string args)
    {
        // An unknown folder name and an app id not allowed for launch fail schema checks, so no
        // adapter is named in the reply.
        var response = await Run(_f.App(), _f.Message(capability, args));

        Assert.Equal(IpcErrorCode.ArgsInvalid, response.Error!.Code);
        Assert.Null(response.Adapter);
    }

    [Fact]
    public async Task A_step_past_its_deadline_is_refused_and_may_be_retried()
    {
        // A deadline one second in the past is refused before any adapter runs, and is retryable,
        // unlike the grant failures.
        var response = await Run(_f.App(), _f.Message("folder.list", ListDocuments, deadline: TimeSpan.FromSeconds(-1)));

        Assert.Equal(IpcOutcome.Rejected, response.Outcome);
        Assert.Equal(IpcErrorCode.TimedOut, response.Error!.Code);
        Assert.True(response.Error.Retryable);
    }

    [Fact]
    public async Task An_adapter_call_that_outlives_the_allowed_time_is_cut_off_as_timed_out()
    {
        // A 200 ms action limit plus a registry whose only adapter never returns. The dispatcher
        // is built by hand so that this adapter serves folder.list.
        var options = _f.Options(maxAction: TimeSpan.FromMilliseconds(200));
        var registry = new CapabilityRegistry(BrokerApp.LoadManifest(), [new HangingAdapter()]);
        var verifier = new GrantVerifier(options, TimeProvider.System, NullLogger.Instance, _ => Task.FromResult(_f.Signer.JwksJson));
        var dispatcher = new ExecutionDispatcher(registry, verifier, new SessionStore(), options, TimeProvider.System,
            NullLogger<ExecutionDispatcher>.Instance);

        var response = await dispatcher.ExecuteAsync(_f.Message("folder.list", ListDocuments).Request, CancellationToken.None);

        Assert.Equal(IpcOutcome.Failed, response.Outcome);
        Assert.Equal(IpcErrorCode.TimedOut, response.Error!.Code);
        Assert.True(response.Error.Retryable); // folder.list is idempotent in the manifest
        Assert.Equal("test.hanging", response.Adapter!.Id);
    }

    [Fact]
    public async Task Another_tasks_sessions_are_reached_only_by_its_owner_and_only_by_key()
    {
        var app = _f.App();
        var taskA = Guid.NewGuid();
        // The launch stores the calculator session under the key "calc" for task A and the
        // fixture's user.
        Assert.Equal(IpcOutcome.Succeeded, (await Run(app, _f.Message("app.launch.approved",
            """{"appId":"calculator","sessionKey":"calc"}""", task: taskA))).Outcome);
        var intoA = $$"""{"sessionKey":"calc","expression":"1+1","ofTask":"{{taskA}}"}""";

        // A different user naming task A is refused. The same user from a new task without ofTask
        // cannot see "calc" either. window.arrange with ofTask but no sessionKey fails argument
        // checks. Only the owner naming task A gets through.
        var stranger = await Run(app, _f.Message("calculator.enter", intoA, user: Guid.NewGuid()));
        var unknownKey = await Run(app, _f.Message("calculator.enter", """{"sessionKey":"calc","expression":"1+1"}"""));
        var keyless = await Run(app, _f.Message("window.arrange", $$"""{"action":"minimize","ofTask":"{{taskA}}"}"""));
        var owner = await Run(app, _f.Message("calculator.enter", intoA));

        Assert.Equal(IpcErrorCode.OwnershipMismatch, stranger.Error!.Code);
        Assert.Equal(IpcErrorCode.OwnershipMismatch, unknownKey.Error!.Code);
        Assert.Equal(IpcErrorCode.ArgsInvalid, keyless.Error!.Code);
        Assert.Equal(IpcOutcome.Succeeded, owner.Outcome);
    }

    private const string Ids = """
        "requestId":"00112233-4455-6677-8899-aabbccddeeff","correlationId":"00112233-4455-6677-8899-aabbccddeef0",
        "actionId":"00112233-4455-6677-8899-aabbccddeef1"
        """;

    /// <summary>
    /// The first two rows carry readable ids, so they are answered at that request id with
    /// invalid_req or unsupported_capability. A braced request id or an unknown message type gets
    /// no reply.
    /// </summary>
    [Theory]
    [InlineData("""{"type":"execute","request":{%IDS%,"capability":"folder.list"}}""", "invalid_req")]
    [InlineData("""{"type":"execute","request":{%IDS%,"capability":"registry.edit"}}""", "unsupported_capability")]
    [InlineData("""{"type":"execute","request":{"requestId":"{00112233-4455-6677-8899-aabbccddeeff}","capability":"folder.list"}}""", null)]
    [InlineData("""{"type":"hello"}""", null)]
    public async Task Malformed_messages_are_answered_at_their_address_or_not_at_all(string json, string? code)
    {
        var server = new BrokerServer(_f.App(), NullLogger.Instance);

        // %IDS% supplies the three ids, while the other members a request needs stay absent.
        var reply = await server.HandleMessageAsync(JsonNode.Parse(json.Replace("%IDS%", Ids))!, CancellationToken.None);

        if (code is null)
        {
            Assert.Null(reply);
            return;
        }
        var response = PrivenexJson.Deserialize<IpcResponse>(reply!["response"]!);
        Assert.Equal(IpcOutcome.Rejected, response.Outcome);
        Assert.Equal(code, IpcErrorCodes.ToWire(response.Error!.Code));
        Assert.Equal(Guid.Parse("00112233-4455-6677-8899-aabbccddeeff"), response.RequestId);
    }

    /// <summary>
    /// Stands in for an adapter that never finishes. It waits on the dispatcher's token, so only
    /// the action time limit ends the call.
    /// </summary>
    private sealed class HangingAdapter : IAdapter
    {
        public string Id => "test.hanging";
        public string Version => "1";
        public IReadOnlyCollection<string> Capabilities { get; } = ["folder.list"];
        public IReadOnlyCollection<string> LaunchableAppIds { get; } = [];
        public Task<bool> CheckHealthAsync(CancellationToken cancellationToken) => Task.FromResult(true);

        public async Task<AdapterOutcome> ExecuteAsync(AdapterInvocation invocation, CancellationToken cancellationToken)
        {
            // Cancelling the token makes the delay throw, so the following line is never reached.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            throw new InvalidOperationException("unreachable");
        }
    }
}
