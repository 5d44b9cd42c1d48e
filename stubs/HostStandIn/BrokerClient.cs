// Stands in for the Host Service's broker connection: reads the broker's session file, connects to
// its pipe, proves the run's key and exchanges framed JSON messages.
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using Privenex.Broker.Sdk;

namespace HostStandIn;

public sealed class BrokerClient : IAsyncDisposable
{
    private readonly NamedPipeClientStream _pipe;

    private BrokerClient(NamedPipeClientStream pipe) => _pipe = pipe;

    public static string DefaultSessionFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "PRIVENEX", "broker", "broker-session.json");

    public static async Task<BrokerClient> ConnectAsync(string sessionFile, CancellationToken cancellationToken)
    {
        var info = JsonNode.Parse(await File.ReadAllTextAsync(sessionFile, cancellationToken).ConfigureAwait(false))!;
        var pipe = new NamedPipeClientStream(".", (string)info["pipeName"]!, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            await pipe.ConnectAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            var key = System.Buffers.Text.Base64Url.DecodeFromChars((string)info["key"]!);
            await ClientHandshakeAsync(pipe, key, cancellationToken).ConfigureAwait(false);
            return new BrokerClient(pipe);
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Sends one message and returns the broker's reply (null when it closed the connection).</summary>
    public async Task<JsonNode?> SendAsync(JsonNode message, CancellationToken cancellationToken)
    {
        await WriteAsync(_pipe, message, cancellationToken).ConfigureAwait(false);
        return await ReadAsync(_pipe, cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync() => _pipe.DisposeAsync();

    private const string Protocol = "privenex-broker/1";
    private const int MaxFrameBytes = 1024 * 1024;

    private static async Task ClientHandshakeAsync(Stream pipe, byte[] key, CancellationToken cancellationToken)
    {
        var (outcome, _) = await PipeKit.ClientHandshakeAsync(pipe, key, Protocol, TimeSpan.FromSeconds(5), cancellationToken)
            .ConfigureAwait(false);
        if (outcome != HandshakeOutcome.Accepted)
            throw new IOException($"The broker refused the connection ({outcome}).");
    }

    private static Task<JsonNode?> ReadAsync(Stream pipe, CancellationToken cancellationToken) =>
        PipeKit.ReadFrameAsync<JsonNode>(pipe, JsonSerializerOptions.Default, MaxFrameBytes, cancellationToken);

    private static Task WriteAsync(Stream pipe, JsonNode message, CancellationToken cancellationToken) =>
        PipeKit.WriteFrameAsync(pipe, message, JsonSerializerOptions.Default, MaxFrameBytes, cancellationToken);
}
