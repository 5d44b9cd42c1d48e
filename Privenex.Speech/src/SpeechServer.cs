/*
 * Runs a named-pipe speech server that authenticates each client with a per-run random key and
 * answers ping, transcription, synthesis, dictation-stream and hands-free requests. The
 * constructor draws the key and a random pipe name, and Start then opens the first pipe instance
 * and writes the session record for clients. RunAsync gives that instance to PipeKit.ServeAsync,
 * which runs HandleConnectionAsync for each client. A connection must pass the handshake before
 * any frames are read. After that, one-shot frames go through Handle and Guard, while stream_start
 * and kws_start hand the pipe to their own loops until the stream ends.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using Privenex.Broker.Sdk;

namespace Privenex.Speech;

/// <summary>
/// The v1 speech IPC server: a per-run wire key, a first pipe instance with a random name and a
/// session file. Each connection runs on its own task, bounded by the instance count, so one slow
/// transcription never blocks another connection.
/// </summary>
public sealed partial class SpeechServer : IAsyncDisposable
{
    /// <summary>
    /// Sent to clients as the server version during the handshake and in every pong.
    /// </summary>
    public const string Version = "0.1.0";

    private readonly SpeechServerOptions _options;
    private readonly ISpeechEngine _engine;
    private readonly SpeechLog _log;
    /// <summary>
    /// 32 random bytes drawn once per server; it keys every handshake and is published only through
    /// Session.
    /// </summary>
    private readonly byte[] _key;
    /// <summary>
    /// Set by Start and cleared by RunAsync, which hands the instance to PipeKit; DisposeAsync
    /// disposes it only if RunAsync never took it.
    /// </summary>
    private NamedPipeServerStream? _firstInstance;

    public SpeechServer(SpeechServerOptions options, ISpeechEngine engine, SpeechLog log)
    {
        _options = options;
        _engine = engine;
        _log = log;
        _key = RandomNumberGenerator.GetBytes(32);
        // The 4 random bytes become 8 lowercase hex characters after the prefix and a dash, so
        // every run gets a new name.
        PipeName = SpeechProtocol.PipeNamePrefix + "-" +
                   Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(4));
        // The session record carries the pipe name, the key as base64url, this process id and the
        // start time in UTC.
        Session = new SpeechSessionInfo(PipeName, Base64Url.EncodeToString(_key),
            Environment.ProcessId, DateTimeOffset.UtcNow);
    }

    public string PipeName { get; }
    public SpeechSessionInfo Session { get; }
    public string? SessionFilePath { get; private set; }

    public void Start()
    {
        // The first pipe instance is created before the session file is written, so the name in
        // the file already exists.
        _firstInstance = SpeechSecurity.CreatePipeInstance(PipeName, _options.MaxInstances, firstInstance: true);
        SessionFilePath = SpeechSecurity.WriteSessionFile(_options.SessionDirectory, Session);
        _log.Info("listening", ("pipe", PipeName), ("stt", _engine.SttReady),
            ("tts", _engine.TtsReady), ("vad", _engine.VadReady));
    }

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        // Start is optional before RunAsync; it is called here only when no first instance exists
        // yet.
        if (_firstInstance is null)
        {
            Start();
        }

        var first = _firstInstance;
        // Clearing the field moves ownership to ServeAsync, so DisposeAsync will not dispose an
        // instance that is already in use.
        _firstInstance = null;
        await PipeKit.ServeAsync(first,
            () => SpeechSecurity.CreatePipeInstance(PipeName, _options.MaxInstances, firstInstance: false),
            _options.MaxInstances, HandleConnectionAsync, cancellationToken).ConfigureAwait(false);
    }

    internal async Task HandleConnectionAsync(Stream pipe, CancellationToken cancellationToken)
    {
        // Twelve hex characters of a new GUID tag this connection's log lines; it is not sent to
        // the client.
        var connectionId = Guid.NewGuid().ToString("N")[..12];
        await using (pipe.ConfigureAwait(false))
        {
            // No frame is read until the key-based handshake returns Accepted; on any other
            // outcome the pipe is disposed without a reply.
            var outcome = await SpeechWire.ServerHandshakeAsync(pipe, _key, Version,
                _options.HandshakeTimeout, cancellationToken).ConfigureAwait(false);
            if (outcome != HandshakeOutcome.Accepted)
            {
                _log.Warn("handshake_failed", ("conn", connectionId), ("outcome", outcome.ToString()));
                return;
            }

            _log.Info("connection_ready", ("conn", connectionId));
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    SpeechFrame? frame;
                    try
                    {
                        // A null frame means the client closed the pipe cleanly; a
                        // FramingException gets one error reply and then the connection closes.
                        frame = await SpeechWire.ReadAsync(pipe, cancellationToken).ConfigureAwait(false);
                    }
                    catch (FramingException)
                    {
                        _log.Warn("bad_frame", ("conn", connectionId));
                        await SpeechWire.WriteAsync(pipe,
                            new ErrorFrame(null, "PROTOCOL_ERROR", "Malformed or oversize frame."),
                            cancellationToken).ConfigureAwait(false);
                        return;
                    }

                    if (frame is null)
                    {
                        return; // clean EOF
                    }

                    if (frame is StreamStartFrame start)
                    {
                        // The dictation loop owns the pipe until the stream ends; a true result
                        // resumes this loop and a false result closes the connection.
                        if (!await RunStreamAsync(pipe, start, connectionId, cancellationToken).ConfigureAwait(false))
                        {
                            return;
                        }
                        continue;
                    }

                    if (frame is KwsStartFrame kws)
                    {
                        // Hands-free mode follows the same rule: a false result from
                        // RunHandsFreeAsync ends the connection.
                        if (!await RunHandsFreeAsync(pipe, kws, connectionId, cancellationToken).ConfigureAwait(false))
                        {
                            return;
                        }
                        continue;
                    }

                    // Handle runs synchronous engine work, so it runs on the thread pool; each
                    // reply is written before the next frame is read, so one connection handles
                    // one request at a time.
                    SpeechFrame response = await Task.Run(() => Handle(frame, connectionId), cancellationToken)
                        .ConfigureAwait(false);
                    await SpeechWire.WriteAsync(pipe, response, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
            {
                // Connection closed.
            }
            finally
            {
                _log.Info("connection_closed", ("conn", connectionId));
            }
        }
    }

    /// <summary>
    /// Ping is answered without a request id or timing; any other frame type after the handshake
    /// gets an error with a null id and the connection stays open.
    /// </summary>
    internal SpeechFrame Handle(SpeechFrame frame, string connectionId) => frame switch
    {
        PingFrame => Pong(),
        TranscribeFrame t => Guard(t.RequestId, "transcribe", connectionId, () => Transcribe(t)),
        SynthesizeFrame s => Guard(s.RequestId, "synthesize", connectionId, () => Synthesize(s)),
        _ => new ErrorFrame(null, "PROTOCOL_ERROR", "Frame not allowed after ready."),
    };

    /// <summary>
    /// The last three capability flags all require STT readiness, so live partials or wake word are
    /// reported only when STT is also ready.
    /// </summary>
    private PongFrame Pong() => new(_engine.SttReady, _engine.TtsReady, _engine.VadReady, Version,
        _engine.SttReady,
        _engine.SttReady && _engine.LivePartialsReady,
        _engine.SttReady && _engine.WakeWordReady);

    /// <summary>
    /// Returns true when the connection may keep reading frames and false when it must close,
    /// either after a framing error or after EOF mid-stream.
    /// </summary>
    internal async Task<bool> RunStreamAsync(Stream pipe, StreamStartFrame start, string connectionId,
        CancellationToken cancellationToken)
    {
        var id = start.RequestId;
        // Every write through Send, including those made by the DictationSession it is passed to,
        // holds this lock, so whole frames never interleave on the pipe.
        using var writeLock = new SemaphoreSlim(1, 1);
        async Task Send(SpeechFrame f, CancellationToken ct)
        {
            await writeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await SpeechWire.WriteAsync(pipe, f, ct).ConfigureAwait(false);
            }
            finally
            {
                writeLock.Release();
            }
        }

        // Reports a per-stream failure and returns true: the stream ends but the connection
        // survives.
        async Task<bool> Fail(string code, string message)
        {
            _log.Warn("stream", ("conn", connectionId), ("requestId", id), ("result", code));
            await Send(new ErrorFrame(id, code, message), cancellationToken).ConfigureAwait(false);
            return true;
        }

        // The checks before the session exists write directly, without Send, because nothing else
        // can write yet.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 128)
        {
            await SpeechWire.WriteAsync(pipe, new ErrorFrame(null, "BAD_REQUEST",
                "requestId is required (max 128 chars)."), cancellationToken).ConfigureAwait(false);
            return true;
        }

        if (!_engine.SttReady)
        {
            _log.Warn("stream", ("conn", connectionId), ("requestId", id), ("result", "MODEL_MISSING"));
            await SpeechWire.WriteAsync(pipe, new ErrorFrame(id, "MODEL_MISSING",
                "The speech model is not installed or failed verification."), cancellationToken).ConfigureAwait(false);
            return true;
        }

        if (start.SampleRate != SpeechProtocol.SampleRate)
        {
            await SpeechWire.WriteAsync(pipe, new ErrorFrame(id, "BAD_AUDIO", "sampleRate must be 16000."),
                cancellationToken).ConfigureAwait(false);
            return true;
        }

        var sw = Stopwatch.StartNew();
        var session = new DictationSession(_engine, id, start.Partials, Send, _options.Dictation);
        try
        {
            _log.Info("stream_start", ("conn", connectionId), ("requestId", id), ("partials", session.PartialEngine));
            await Send(new StreamStartedFrame(id, session.PartialEngine, SpeechProtocol.MaxStreamSeconds), cancellationToken).ConfigureAwait(false);

            // Chunks must carry seq 0, 1, 2 and so on; DecodeChunk advances this counter.
            long nextSeq = 0;
            StreamDoneFrame? completed = null;
            while (true)
            {
                SpeechFrame? frame;
                try
                {
                    frame = await SpeechWire.ReadAsync(pipe, cancellationToken).ConfigureAwait(false);
                }
                catch (FramingException)
                {
                    _log.Warn("bad_frame", ("conn", connectionId));
                    await Send(new ErrorFrame(null, "PROTOCOL_ERROR", "Malformed or oversize frame."),
                        cancellationToken).ConfigureAwait(false);
                    return false;
                }

                if (frame is null)
                {
                    break; // client gone mid-stream
                }

                // Audio tagged with another request id is not matched here and falls through to
                // the protocol error below.
                if (frame is AudioChunkFrame chunk && chunk.RequestId == id)
                {
                    if (completed is not null)
                    {
                        continue; // ignore straggler audio after the reply
                    }

                    var (samples, code, message) = DecodeChunk(chunk, ref nextSeq);
                    if (samples is null)
                    {
                        return await Fail(code!, message!);
                    }

                    session.Push(samples);
                    if (session.LimitReached)
                    {
                        // Reaching the session limit finishes with discard=false and replies at
                        // once, but the loop keeps reading until the client's end frame or EOF.
                        completed = await session.FinishAsync(false).ConfigureAwait(false);
                        await Send(completed, cancellationToken).ConfigureAwait(false);
                        LogDone(connectionId, completed, session, sw);
                        // Stay readable: the client's end frame (and EOF) still arrive; they are
                        // ignored above and below.
                    }
                    continue;
                }

                if (frame is StreamEndFrame end && end.RequestId == id)
                {
                    if (completed is null)
                    {
                        // The end frame's Discard flag is passed to the session only if the limit
                        // has not already finished it.
                        completed = await session.FinishAsync(end.Discard).ConfigureAwait(false);
                        await Send(completed, cancellationToken).ConfigureAwait(false);
                        LogDone(connectionId, completed, session, sw);
                    }

                    return true; // session complete either way
                }

                if (frame is PingFrame)
                {
                    await Send(Pong(), cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // stream_start/transcribe/synthesize are connection-level frames; mid-stream
                // frames other than stream_end or audio are a protocol error, not a session kill.
                await Send(new ErrorFrame(null, "PROTOCOL_ERROR",
                    "Only audio may be sent during dictation."), cancellationToken).ConfigureAwait(false);
                continue;
            }

            return false; // EOF without an end frame: nothing to answer
        }
        finally
        {
            // The session is disposed on every exit path, including framing errors and
            // cancellation.
            await session.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>One audio chunk of a dictation or hands-free stream, under the chunk rules: in sequence,
    /// base64 of whole 16-bit samples, at most 2 s. Every failure ends the stream.</summary>
    private static (float[]? Samples, string? Code, string? Message) DecodeChunk(AudioChunkFrame chunk, ref long nextSeq)
    {
        // The sequence check runs first, so an out-of-order chunk is rejected without decoding it.
        if (chunk.Seq != nextSeq)
        {
            return (null, "BAD_AUDIO", "Audio chunks arrived out of order.");
        }

        nextSeq++;
        // Re-screen the encoded size before decoding (2 s cap).
        if (chunk.Pcm16.Length > 85340)
        {
            return (null, "AUDIO_TOO_LONG", "An audio chunk may hold at most 2 s.");
        }

        byte[] pcm;
        try
        {
            // A chunk that decodes to zero bytes passes every check below and pushes zero samples.
            pcm = Convert.FromBase64String(chunk.Pcm16);
        }
        catch (FormatException)
        {
            return (null, "BAD_AUDIO", "pcm16 is not valid base64.");
        }

        // A too-long chunk is reported as AUDIO_TOO_LONG even if its byte count is also odd; for
        // example, 5 bytes gives 2 samples and an odd length, so it gets BAD_AUDIO.
        if (pcm.Length / 2 > SpeechProtocol.MaxChunkSamples || pcm.Length % 2 != 0)
        {
            return (null, pcm.Length / 2 > SpeechProtocol.MaxChunkSamples ? "AUDIO_TOO_LONG" : "BAD_AUDIO",
                pcm.Length / 2 > SpeechProtocol.MaxChunkSamples ? "An audio chunk may hold at most 2 s." : "pcm16 must be whole 16-bit samples.");
        }

        return (Audio.Pcm16ToFloat(pcm), null, null);
    }

    /// <summary>
    /// ms is the time since the stream began, including time spent waiting for client audio; the
    /// average partial decode time is rounded to one decimal.
    /// </summary>
    private void LogDone(string connectionId, StreamDoneFrame done, DictationSession s, Stopwatch sw) =>
        _log.Info("stream_done", ("conn", connectionId), ("requestId", done.RequestId),
            ("reason", done.Reason), ("segments", done.Segments), ("audioMs", done.DurationMs),
            ("partials", s.PartialsSent), ("finals", s.FinalsSent),
            ("partialDecodeMs", Math.Round(s.PartialDecodeMsAvg, 1)), ("ms", sw.ElapsedMilliseconds));

    /// <summary>
    /// The bad-request error carries a null id because the given id cannot be echoed back; only the
    /// result code and timing are logged, never the payload.
    /// </summary>
    private SpeechFrame Guard(string? requestId, string op, string connectionId, Func<SpeechFrame> work)
    {
        if (string.IsNullOrWhiteSpace(requestId) || requestId.Length > 128)
        {
            return new ErrorFrame(null, "BAD_REQUEST", "requestId is required (max 128 chars).");
        }

        var sw = Stopwatch.StartNew();
        try
        {
            SpeechFrame response = work();
            var result = response is ErrorFrame e ? e.Code : "ok";
            _log.Info(op, ("conn", connectionId), ("requestId", requestId), ("result", result), ("ms", sw.ElapsedMilliseconds));
            return response;
        }
        catch (ModelMissingException)
        {
            // Do not log an exception: its message may contain the local model path.
            _log.Warn(op, ("conn", connectionId), ("requestId", requestId), ("result", "MODEL_MISSING"));
            return new ErrorFrame(requestId, "MODEL_MISSING", "The speech model is not installed or failed verification.");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log.Error(op, ("conn", connectionId), ("requestId", requestId), ("result", "INTERNAL"),
                ("exception", ex.GetType().Name));
            return new ErrorFrame(requestId, "INTERNAL", "Speech processing failed.");
        }
    }

    private SpeechFrame Transcribe(TranscribeFrame t)
    {
        if (!_engine.SttReady)
        {
            // Thrown instead of returned so that Guard maps it to MODEL_MISSING along with any
            // ModelMissingException from the engine.
            throw new ModelMissingException("stt");
        }

        if (t.SampleRate != SpeechProtocol.SampleRate)
        {
            return new ErrorFrame(t.RequestId, "BAD_AUDIO", "sampleRate must be 16000.");
        }

        // Re-screen the encoded size before decoding (30 s cap).
        const int maxBase64Chars = SpeechProtocol.MaxAudioSamples * 2 / 3 * 4 + 4;
        // Base64 gives 4 characters for every 3 bytes at 2 bytes per sample, plus 4 characters of
        // slack for padding; this bounds the decoded allocation, and the exact sample cap is
        // checked after decoding.
        if (t.Pcm16.Length > maxBase64Chars)
        {
            return new ErrorFrame(t.RequestId, "AUDIO_TOO_LONG", $"Audio longer than {SpeechProtocol.MaxAudioSeconds} s.");
        }

        byte[] pcmBytes;
        try
        {
            pcmBytes = Convert.FromBase64String(t.Pcm16);
        }
        catch (FormatException)
        {
            return new ErrorFrame(t.RequestId, "BAD_AUDIO", "pcm16 is not valid base64.");
        }

        // Unlike stream chunks, a one-shot transcription must contain at least one sample.
        if (pcmBytes.Length == 0 || pcmBytes.Length % 2 != 0)
        {
            return new ErrorFrame(t.RequestId, "BAD_AUDIO", "pcm16 must be a non-empty sequence of 16-bit samples.");
        }

        if (pcmBytes.Length / 2 > SpeechProtocol.MaxAudioSamples)
        {
            return new ErrorFrame(t.RequestId, "AUDIO_TOO_LONG", $"Audio longer than {SpeechProtocol.MaxAudioSeconds} s.");
        }

        var samples = Audio.Pcm16ToFloat(pcmBytes);
        // The cast to long comes before the multiply so the product cannot overflow int; at 16000
        // Hz, 24000 samples gives 1500 ms.
        var durationMs = (long)samples.Length * 1000 / SpeechProtocol.SampleRate;
        var result = _engine.Transcribe(samples);
        return new TranscriptFrame(t.RequestId, result.Text, durationMs, result.SpeechMs);
    }

    private SpeechFrame Synthesize(SynthesizeFrame s)
    {
        if (!_engine.TtsReady)
        {
            throw new ModelMissingException("tts");
        }

        if (string.IsNullOrWhiteSpace(s.Text) || s.Text.Length > SpeechProtocol.MaxTextChars)
        {
            return new ErrorFrame(s.RequestId, "BAD_REQUEST", $"text must be 1..{SpeechProtocol.MaxTextChars} characters.");
        }

        var speed = s.Speed ?? 1f;
        // IsFinite rejects NaN, which would otherwise pass both range comparisons because
        // comparisons with NaN are false.
        if (!float.IsFinite(speed) || speed < SpeechProtocol.MinSpeed || speed > SpeechProtocol.MaxSpeed)
        {
            return new ErrorFrame(s.RequestId, "BAD_REQUEST", "speed must be between 0.8 and 1.3.");
        }

        var result = _engine.Synthesize(s.Text, speed);
        var wav = Audio.ToWav(result.Samples, result.SampleRate);
        var framed = new AudioFrame(s.RequestId, "wav", result.SampleRate, Convert.ToBase64String(wav));
        // Dividing by 3 and multiplying by 4 estimates the base64 length of the WAV bytes, which
        // is compared with the frame limit named in the error message.
        if (wav.Length / 3 * 4 > 8_387_584)
        {
            return new ErrorFrame(s.RequestId, "INTERNAL", "Synthesized audio exceeds the frame limit.");
        }

        return framed;
    }

    public async ValueTask DisposeAsync()
    {
        // The instance is non-null here only if Start ran but RunAsync never took the instance.
        if (_firstInstance is not null)
        {
            await _firstInstance.DisposeAsync().ConfigureAwait(false);
        }

        // SessionFilePath is null if Start never ran; the Session record is passed along with the
        // path.
        SpeechSecurity.DeleteSessionFileIfOwned(SessionFilePath, Session);
    }
}
