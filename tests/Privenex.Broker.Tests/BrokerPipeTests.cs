/*
 * Runs a full round trip through the pipe. A key service publishes the signer's key set on a free
 * loopback port, the broker loads it, the server starts, and a client connects through the session
 * file. The client then asks for status and runs one granted folder.list. Cancelling the shared
 * token stops both loops before the server is disposed.
 */
using HostStandIn;
using Microsoft.Extensions.Logging.Abstractions;
using Privenex.Contracts;

namespace Privenex.Broker.Tests;

public class BrokerPipeTests : IClassFixture<BrokerFixture>
{
    private readonly BrokerFixture _f;

    public BrokerPipeTests(BrokerFixture f) => _f = f;

    [Fact]
    public async Task A_granted_step_runs_through_the_pipe_with_keys_from_the_key_service()
    {
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // The broker gets its keys over HTTP here instead of the fixture's direct fetch.
        using var keys = new KeyService(_f.Signer, BrokerFixture.FreePort());
        var keyRun = keys.RunAsync(stop.Token);
        var app = BrokerApp.Create(_f.Options() with { JwksUrl = keys.Url }, NullLoggerFactory.Instance);
        // Keys must load before the server starts, or the grant could not be verified.
        Assert.True(await app.Verifier.LoadKeysAsync(stop.Token));
        var server = new BrokerServer(app, NullLogger.Instance);
        server.Start();
        var run = server.RunAsync(stop.Token);
        // The documents folder lives under the fixture's temp desktop root, so the listing has a
        // known entry to find.
        Directory.CreateDirectory(Path.Combine(_f.Root, "desktop", "Documents", "Reports"));

        // The server writes the session file on Start, so the client can locate it only after
        // that.
        await using (var client = await BrokerClient.ConnectAsync(server.SessionFilePath!, stop.Token))
        {
            var status = await client.SendAsync(new System.Text.Json.Nodes.JsonObject { ["type"] = "status" }, stop.Token);
            Assert.Contains("folder.list", status!["status"]!["capabilities"]!.AsArray().Select(c => (string)c!));

            var step = _f.Message("folder.list", """{"folder":"documents"}""");
            var reply = await client.SendAsync(step.Message, stop.Token);
            var response = PrivenexJson.Deserialize<IpcResponse>(reply!["response"]!);
            Assert.Equal(IpcOutcome.Succeeded, response.Outcome);
            Assert.Equal(step.Request.RequestId, response.RequestId);
            Assert.Equal("windows.explorer", response.Adapter!.Id);
            Assert.Contains(response.LocalData!.Entries!, e => e.Name == "Reports" && e.Type == "folder");
        }

        stop.Cancel();
        await run;
        await keyRun;
        await server.DisposeAsync();
        // Disposing the server removes its session file.
        Assert.False(File.Exists(_f.Options().SessionFilePath));
    }
}
