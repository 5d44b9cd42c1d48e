/*
 * Starts a SpeechServer in its own temp directory on one engine that all harnesses share. It gives
 * the tests their client side: connecting through the session file the server writes there,
 * sending and reading frames with a per-read timeout, and streaming audio as numbered chunks.
 * DisposeAsync cancels the run loop, waits for it, disposes the server and only then deletes the
 * directory.
 */
using System.Buffers.Text;
using System.IO.Pipes;
using Privenex.Broker.Sdk;

namespace Privenex.Speech.Tests;

/// <summary>A speech server on the stand-in models, listening on its own pipe, and a client for it.</summary>
internal sealed class SpeechHarness : IAsyncDisposable
{
    public static readonly string ModelsDir = FindModels();
    public static readonly string ManifestPath = Path.Combine(ModelsDir, ModelManifest.FileName);
    /// <summary>
    /// Lazy, so the models load once per test process and every harness reuses this engine. Its
    /// model callback is ignored.
    /// </summary>
    private static readonly Lazy<SherpaSpeechEngine> SharedEngine = new(() => NewEngine(ModelsDir, (_, _, _) => { }));

    private readonly CancellationTokenSource _cts = new();
    private readonly Task _run;
    /// <summary>
    /// Each harness gets its own directory, so the session files of different servers never clash.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("speech-test").FullName;

    private SpeechHarness(Func<SpeechServerOptions, SpeechServerOptions>? tweak)
    {
        var options = new SpeechServerOptions(_dir);
        // tweak receives the default options and returns the ones to use, usually a copy made with
        // a with expression. A null tweak keeps the defaults.
        Server = new SpeechServer(tweak?.Invoke(options) ?? options, SharedEngine.Value, SpeechLog.Null);
        Server.Start();
        _run = Server.RunAsync(_cts.Token);
    }

    public SpeechServer Server { get; }

    public static SpeechHarness Start(Func<SpeechServerOptions, SpeechServerOptions>? tweak = null) => new(tweak);

    public static SherpaSpeechEngine NewEngine(string modelsDir, Action<string, string, long> onModel) =>
        new(new SpeechEngineOptions(modelsDir, ModelManifest.Load(Path.Combine(modelsDir, ModelManifest.FileName)), 1), onModel);

    /// <summary>Connects through the session file, as a client does, and hands back the outcome of the handshake.</summary>
    public async Task<(Stream Pipe, HandshakeOutcome Outcome)> ConnectAsync(byte[]? key = null)
    {
        // The pipe name and the base64url key come from the server's session file. A
        // caller-supplied key replaces only the key, so refusal can be tested.
        var session = SpeechSecurity.ReadSessionFile(_dir)!;
        var pipe = new NamedPipeClientStream(".", session.PipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // Connecting gives up after 5000 ms.
        await pipe.ConnectAsync(5000);
        var outcome = await SpeechWire.ClientHandshakeAsync(pipe, key ?? Base64Url.DecodeFromChars(session.Key), CancellationToken.None);
        return (pipe, outcome);
    }

    public async Task<Stream> ClientAsync() => (await ConnectAsync()).Pipe;

    public static Task Send(Stream pipe, SpeechFrame frame) => SpeechWire.WriteAsync(pipe, frame, CancellationToken.None);

    public static async Task<SpeechFrame?> Read(Stream pipe)
    {
        // Each read has its own 20 s limit, so a missing reply fails the test instead of hanging
        // it. A null result means the stream ended.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        return await SpeechWire.ReadAsync(pipe, timeout.Token);
    }

    public static async Task<T> Ask<T>(Stream pipe, SpeechFrame frame) where T : SpeechFrame
    {
        await Send(pipe, frame);
        // Fails the test unless the reply is of type T or derives from it.
        return Assert.IsAssignableFrom<T>(await Read(pipe));
    }

    /// <summary>Streams audio in 1 s chunks from seq 0 (with one frame put in before the chunk at a given sample),
    /// then the end frame, and collects frames until the done frame.</summary>
    public static async Task<List<SpeechFrame>> Stream(Stream pipe, string id, float[] samples, SpeechFrame end,
        (int Sample, SpeechFrame Frame)? between = null)
    {
        long seq = 0;
        // Chunks are 16000 samples, one second at 16 kHz, numbered from 0. The between frame is
        // sent only when its Sample equals a chunk start, so it must be a multiple of 16000 to be
        // sent at all.
        for (int i = 0; i < samples.Length; i += 16000)
        {
            if (between?.Sample == i) await Send(pipe, between.Value.Frame);
            var chunk = samples[i..Math.Min(samples.Length, i + 16000)];
            await Send(pipe, new AudioChunkFrame(id, seq++, Convert.ToBase64String(Audio.FloatToPcm16(chunk))));
        }
        await Send(pipe, end);
        var frames = new List<SpeechFrame>();
        // Reading stops at the done frame or when the server closes the stream, so any frame after
        // done is left unread.
        while (await Read(pipe) is { } frame)
        {
            frames.Add(frame);
            if (frame is StreamDoneFrame) break;
        }
        return frames;
    }

    public async ValueTask DisposeAsync()
    {
        await _cts.CancelAsync();
        // The run loop is awaited before the server is disposed, so it finishes its cancellation
        // first. The directory goes last because the server's session file lives in it.
        await _run;
        await Server.DisposeAsync();
        Directory.Delete(_dir, recursive: true);
    }

    private static string FindModels()
    {
        // Walks up through parent directories from the build output until one holds
        // stubs/SherpaOnnx/models, and throws if none does.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            var models = Path.Combine(dir.FullName, "stubs", "SherpaOnnx", "models");
            if (Directory.Exists(models)) return models;
        }
        throw new DirectoryNotFoundException("stubs/SherpaOnnx/models");
    }
}
