/*
 * Serves the broker's named pipe for one run. Start creates the first pipe instance and a session
 * file holding the pipe name and a random 32-byte key. RunAsync passes that instance, a factory
 * for further instances and HandleConnectionAsync to PipeKit. Each connection must pass the key
 * handshake before any message is read. Its messages then go through HandleMessageAsync, which
 * routes status to StatusAsync and execute to the dispatcher after a schema check. DisposeAsync
 * releases a first instance that was never served and deletes the session file.
 */
using System.Buffers.Text;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Privenex.Broker.Sdk;
using Privenex.Contracts;

namespace Privenex.Broker;

/// <summary>What a client reads from the session file: where the broker listens and the run's key.</summary>
public sealed record BrokerSessionInfo(string PipeName, string Key, int ProcessId, DateTimeOffset StartedAt, string Version);

/// <summary>The <c>status</c> reply: what this broker can run now.</summary>
public sealed record BrokerStatus(string Version, IReadOnlyList<string> Capabilities, IReadOnlyList<AdapterHealth> Adapters,
    int Sessions);

/// <summary>
/// The broker's named-pipe server. Each connection proves the run's key in a handshake, then sends
/// length-framed JSON messages: <c>{"type":"status"}</c> is answered with <c>{"type":"status","status":…}</c>,
/// <c>{"type":"execute","request":…}</c> with <c>{"type":"result","response":…}</c>. Anything else is a
/// protocol error, answered with <c>{"type":"error","reason":…}</c>, and ends the connection.
/// </summary>
public sealed class BrokerServer : IAsyncDisposable
{
    public const string Protocol = "privenex-broker/1";
    /// <summary>
    /// The 1 MiB (1,048,576 byte) limit is passed to both ReadMessageAsync and WriteMessageAsync,
    /// so it bounds requests and replies alike.
    /// </summary>
    public const int MaxFrameBytes = 1024 * 1024;

    private readonly BrokerApp _app;
    private readonly ILogger _log;
    /// <summary>
    /// A new key is drawn for each server instance; it leaves the process only base64url-encoded in
    /// the session file, and ServerHandshakeAsync checks clients against it.
    /// </summary>
    private readonly byte[] _key = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// Set by Start and cleared by RunAsync when it hands the instance to PipeKit, so DisposeAsync
    /// disposes it only when RunAsync never took it.
    /// </summary>
    private NamedPipeServerStream? _firstInstance;
    private bool _disposed;

    public BrokerServer(BrokerApp app, ILogger log)
    {
        _app = app;
        _log = log;
    }

    public string? SessionFilePath { get; private set; }

    /// <summary>Opens the first pipe instance, then writes the session file that names it.</summary>
    public void Start()
    {
        var options = _app.Options;
        // The pipe is created before the file is written: with FirstPipeInstance, creation throws
        // if the pipe name already exists, so no session file is written for a pipe this process
        // does not own.
        _firstInstance = CreatePipe(firstInstance: true);
        var info = new BrokerSessionInfo(options.PipeName, Base64Url.EncodeToString(_key), Environment.ProcessId,
            DateTimeOffset.UtcNow, BrokerApp.Version);
        Directory.CreateDirectory(options.SessionDirectory);
        var path = options.SessionFilePath;
        // The key is the only secret of the run: the file is readable by this user alone.
        var create = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) create.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        using (var file = new FileStream(path, create))
        {
            JsonSerializer.Serialize(file, info, PrivenexJson.Options);
        }
        // Assigned only after the file is written, so DisposeAsync deletes only a file this run
        // created.
        SessionFilePath = path;
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // RunAsync calls Start itself when the caller has not, and clears the field so the
        // instance has a single owner from here on.
        if (_firstInstance is null) Start();
        var first = _firstInstance;
        _firstInstance = null;
        await PipeKit.ServeAsync(first, () => CreatePipe(firstInstance: false), _app.Options.MaxInstances,
            HandleConnectionAsync, cancellationToken).ConfigureAwait(false);
    }

    private async Task HandleConnectionAsync(Stream pipe, CancellationToken cancellationToken)
    {
        await using (pipe.ConfigureAwait(false))
        {
            // No frame is read until the handshake is accepted; any other outcome is logged and
            // the pipe is disposed by the enclosing await using.
            var outcome = await ServerHandshakeAsync(pipe, cancellationToken).ConfigureAwait(false);
            if (outcome != HandshakeOutcome.Accepted)
            {
                Log.HandshakeFailed(_log, outcome.ToString());
                return;
            }
            Log.ConnectionReady(_log);
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    JsonNode? message;
                    try
                    {
                        message = await ReadMessageAsync(pipe, cancellationToken).ConfigureAwait(false);
                    }
                    catch (FramingException)
                    {
                        await ProtocolErrorAsync(pipe, "bad_frame", cancellationToken).ConfigureAwait(false);
                        return;
                    }
                    // A null frame is how the reader reports the end of the stream, which is a
                    // normal close rather than an error.
                    if (message is null) return; // the client closed the connection

                    var reply = await HandleMessageAsync(message, cancellationToken).ConfigureAwait(false);
                    // A null reply means an unknown type, or an execute message that the
                    // dispatcher could not turn into any response; either way the client gets
                    // bad_message and the connection ends.
                    if (reply is null)
                    {
                        await ProtocolErrorAsync(pipe, "bad_message", cancellationToken).ConfigureAwait(false);
                        return;
                    }
                    try
                    {
                        await WriteMessageAsync(pipe, reply, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is IOException or ObjectDisposedException or FramingException)
                    {
                        // The step may already have run by this point, so the failure is logged as
                        // an undelivered result rather than retried.
                        Log.ResultUndelivered(_log);
                        return;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // The connection closed or the broker is stopping.
            }
            finally
            {
                Log.ConnectionClosed(_log);
            }
        }
    }

    /// <summary>The reply to one message, or null when it is no message the broker answers.</summary>
    public async Task<JsonNode?> HandleMessageAsync(JsonNode message, CancellationToken cancellationToken)
    {
        // The type counts only when the message is an object whose "type" is a JSON string; for
        // example, {"type":5} yields null, and the method returns null.
        var type = message is JsonObject o && o["type"] is JsonValue t && t.TryGetValue(out string? s) ? s : null;
        if (type == "status")
        {
            return new JsonObject
            {
                ["type"] = "status",
                ["status"] = PrivenexJson.SerializeToNode(await StatusAsync(cancellationToken).ConfigureAwait(false)),
            };
        }
        if (type != "execute") return null;

        IpcResponse? response = null;
        // Schema validation comes first; a body that then fails to deserialize leaves request null
        // and falls through to RejectMalformed, which may itself return null.
        if (ContractSchemas.Validate(ContractSchemas.ExecuteMessage, message).IsValid)
        {
            IpcRequest? request = null;
            try
            {
                request = PrivenexJson.Deserialize<IpcRequest>(message["request"]!);
            }
            catch (JsonException)
            {
                // Falls to the malformed path below.
            }
            if (request is not null)
            {
                response = await _app.Dispatcher.ExecuteAsync(request, cancellationToken).ConfigureAwait(false);
            }
        }
        response ??= _app.Dispatcher.RejectMalformed(message);
        return response is null ? null : new JsonObject { ["type"] = "result", ["response"] = PrivenexJson.SerializeToNode(response) };
    }

    public async Task<BrokerStatus> StatusAsync(CancellationToken cancellationToken)
    {
        // All adapter checks run concurrently, each bounded by HealthyAsync, so a status reply
        // takes about as long as the slowest check, at most about 3 seconds.
        var health = await Task.WhenAll(_app.Registry.Adapters.Select(async a =>
            new AdapterHealth(a.Id, await HealthyAsync(a, cancellationToken).ConfigureAwait(false)))).ConfigureAwait(false);
        return new BrokerStatus(BrokerApp.Version, _app.Registry.Available, health, _app.Dispatcher.Sessions.Count);
    }

    private static async Task<bool> HealthyAsync(IAdapter adapter, CancellationToken cancellationToken)
    {
        try
        {
            // If the check exceeds 3 seconds, WaitAsync throws TimeoutException, which the filter
            // turns into false. A cancellation from the caller's token is rethrown. Any other
            // failure, including an adapter's own cancellation, reports the adapter as unhealthy.
            return await adapter.CheckHealthAsync(cancellationToken).WaitAsync(TimeSpan.FromSeconds(3), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    private async Task ProtocolErrorAsync(Stream pipe, string reason, CancellationToken cancellationToken)
    {
        Log.ProtocolError(_log, reason);
        try
        {
            // Writes a best-effort error frame; the caller returns right after, so the connection
            // closes whether or not the frame arrives.
            await WriteMessageAsync(pipe, new JsonObject { ["type"] = "error", ["reason"] = reason }, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The connection ends either way.
        }
    }

    private Task<HandshakeOutcome> ServerHandshakeAsync(Stream pipe, CancellationToken cancellationToken) =>
        PipeKit.ServerHandshakeAsync(pipe, _key, Protocol, BrokerApp.Version, _app.Options.HandshakeTimeout, cancellationToken);

    private static Task<JsonNode?> ReadMessageAsync(Stream pipe, CancellationToken cancellationToken) =>
        PipeKit.ReadFrameAsync<JsonNode>(pipe, PrivenexJson.Options, MaxFrameBytes, cancellationToken);

    private static Task WriteMessageAsync(Stream pipe, JsonNode message, CancellationToken cancellationToken) =>
        PipeKit.WriteFrameAsync(pipe, message, PrivenexJson.Options, MaxFrameBytes, cancellationToken);

    private NamedPipeServerStream CreatePipe(bool firstInstance) =>
        new(_app.Options.PipeName, PipeDirection.InOut, _app.Options.MaxInstances, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly | (firstInstance ? PipeOptions.FirstPipeInstance : 0));

    public async ValueTask DisposeAsync()
    {
        // Repeated calls return at once, so the session file is deleted at most once.
        if (_disposed) return;
        _disposed = true;
        if (_firstInstance is not null) await _firstInstance.DisposeAsync().ConfigureAwait(false);
        if (SessionFilePath is not null)
        {
            try
            {
                File.Delete(SessionFilePath);
            }
            catch (IOException)
            {
                // A stale file names a pipe nobody listens on; the next start overwrites it.
            }
        }
    }
}
