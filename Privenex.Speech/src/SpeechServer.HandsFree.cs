using Privenex.Broker.Sdk;

namespace Privenex.Speech;

/// <summary>
/// Hands-free: the client streams audio as <see cref="AudioChunkFrame"/>s after <see cref="KwsStartFrame"/>.
/// The wake word (or the client's <see cref="KwsArmFrame"/>) arms the loop; the first speech after that opens
/// a command, which ends after <see cref="HandsFreeOptions.EndSilenceWindows"/> silent windows and goes out as
/// a <see cref="KwsCommandFrame"/> (Reason: silence | max_length | timeout | stopped; Cause: wake | arm).
/// <see cref="KwsStopFrame"/> ends the session with a <see cref="StreamDoneFrame"/>.
/// </summary>
public sealed partial class SpeechServer
{
    private const int Window = 512;

    internal async Task<bool> RunHandsFreeAsync(Stream pipe, KwsStartFrame start, string connectionId,
        CancellationToken cancellationToken)
    {
        var id = start.RequestId;
        var o = _options.HandsFree;
        Task Send(SpeechFrame f) => SpeechWire.WriteAsync(pipe, f, cancellationToken);

        async Task<bool> Fail(string? requestId, string code, string message)
        {
            _log.Warn("handsfree", ("conn", connectionId), ("requestId", requestId ?? ""), ("result", code));
            await Send(new ErrorFrame(requestId, code, message)).ConfigureAwait(false);
            return true;
        }

        if (string.IsNullOrWhiteSpace(id) || id.Length > 128)
        {
            return await Fail(null, "BAD_REQUEST", "requestId is required (max 128 chars).").ConfigureAwait(false);
        }

        if (!_engine.SttReady || !_engine.WakeWordReady)
        {
            return await Fail(id, "MODEL_MISSING", "The speech model is not installed or failed verification.").ConfigureAwait(false);
        }

        if (start.SampleRate != SpeechProtocol.SampleRate)
        {
            return await Fail(id, "BAD_AUDIO", "sampleRate must be 16000.").ConfigureAwait(false);
        }

        if (start.Mode != "wake")
        {
            return await Fail(id, "BAD_REQUEST", "mode must be wake.").ConfigureAwait(false);
        }

        using var detector = _engine.CreateSpeechDetector();
        using var spotter = _engine.CreateKeywordDetector();
        _log.Info("handsfree_start", ("conn", connectionId), ("requestId", id));
        await Send(new KwsStartedFrame(id, start.Mode, _engine.Keywords)).ConfigureAwait(false);

        var recent = new Queue<float[]>();            // the last LookbackWindows windows
        var command = new List<float[]>();
        var carry = new List<float>();
        long window = 0, nextSeq = 0, armedAt = 0;
        int armLeft = 0, speechWindows = 0, silence = 0, commands = 0;
        string cause = "wake";
        var state = HandsFreeState.Listening;

        long AtMs() => window * Window * 1000 / SpeechProtocol.SampleRate;

        void Arm(int windows, string why)
        {
            state = HandsFreeState.Armed;
            armLeft = windows;
            armedAt = window;
            cause = why;
        }

        async Task Finish(string reason)
        {
            string text = "";
            long speechMs = (long)speechWindows * Window * 1000 / SpeechProtocol.SampleRate;
            if (command.Count > 0)
            {
                float[] audio = [.. command.SelectMany(w => w)];
                text = await Task.Run(() => o.Verify ? _engine.Transcribe(audio).Text : Streamed(audio), cancellationToken)
                    .ConfigureAwait(false);
            }

            await Send(new KwsCommandFrame(id, text, speechMs, reason, cause, AtMs())).ConfigureAwait(false);
            _log.Info("handsfree_command", ("conn", connectionId), ("requestId", id), ("reason", reason),
                ("cause", cause), ("speechMs", speechMs));
            commands += reason == "timeout" ? 0 : 1;
            state = HandsFreeState.Listening;
            command.Clear();
            speechWindows = 0;
            spotter.Reset();
        }

        async Task Step(float[] w)
        {
            window++;
            bool speech = detector.Accept(w);
            recent.Enqueue(w);
            if (recent.Count > o.LookbackWindows) recent.Dequeue();
            switch (state)
            {
                case HandsFreeState.Listening:
                    if (spotter.Accept(w) is { } keyword)
                    {
                        await Send(new KwsHitFrame(id, keyword, AtMs())).ConfigureAwait(false);
                        Arm(o.WakeTimeoutWindows, "wake");
                    }
                    break;
                case HandsFreeState.Armed when speech:
                    // Pre-roll reaches back at most to the moment of arming, so the wake word stays out.
                    int preroll = (int)Math.Min(Math.Min(o.PrerollWindows, window - 1 - armedAt), recent.Count - 1);
                    command.Clear();
                    command.AddRange(recent.Skip(recent.Count - 1 - preroll));
                    speechWindows = 1;
                    silence = 0;
                    state = HandsFreeState.Capturing;
                    break;
                case HandsFreeState.Armed:
                    if (--armLeft <= 0) await Finish("timeout").ConfigureAwait(false);
                    break;
                case HandsFreeState.Capturing or HandsFreeState.Speaking:
                    command.Add(w);
                    silence = speech ? 0 : silence + 1;
                    speechWindows += speech ? 1 : 0;
                    if (state == HandsFreeState.Capturing && speechWindows >= o.MinSpeechWindows)
                    {
                        state = HandsFreeState.Speaking;
                        await Send(new KwsSpeechFrame(id, AtMs())).ConfigureAwait(false);
                    }
                    else if (state == HandsFreeState.Capturing && silence >= o.RunGapWindows)
                    {
                        // Too short to be a command: a click or a breath. Keep waiting for one.
                        state = HandsFreeState.Armed;
                        command.Clear();
                        speechWindows = 0;
                    }
                    else if (state == HandsFreeState.Speaking && silence >= o.EndSilenceWindows)
                    {
                        await Finish("silence").ConfigureAwait(false);
                    }
                    else if (command.Count >= o.MaxCommandWindows)
                    {
                        await Finish("max_length").ConfigureAwait(false);
                    }
                    break;
            }
        }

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
                await Send(new ErrorFrame(null, "PROTOCOL_ERROR", "Malformed or oversize frame.")).ConfigureAwait(false);
                return false;
            }

            switch (frame)
            {
                case null:
                    return false;
                case AudioChunkFrame chunk when chunk.RequestId == id:
                    var (samples, code, message) = DecodeChunk(chunk, ref nextSeq);
                    if (samples is null)
                    {
                        return await Fail(id, code!, message!).ConfigureAwait(false);
                    }

                    carry.AddRange(samples);
                    int whole = carry.Count / Window * Window;
                    for (int i = 0; i < whole; i += Window)
                    {
                        await Step(carry.GetRange(i, Window).ToArray()).ConfigureAwait(false);
                    }
                    carry.RemoveRange(0, whole);
                    break;
                case KwsArmFrame arm when arm.RequestId == id:
                    if (arm.TimeoutMs <= 0)
                    {
                        await Fail(id, "BAD_REQUEST", "timeoutMs must be positive.").ConfigureAwait(false);
                    }
                    else if (state is HandsFreeState.Listening or HandsFreeState.Armed)
                    {
                        long ms = Math.Min(arm.TimeoutMs, o.MaxArmMs);
                        Arm((int)((ms * SpeechProtocol.SampleRate / 1000 + Window - 1) / Window), "arm");
                    }
                    break;
                case KwsStopFrame stop when stop.RequestId == id:
                    if (state == HandsFreeState.Speaking)
                    {
                        await Finish("stopped").ConfigureAwait(false);
                    }

                    var done = new StreamDoneFrame(id, "stopped", commands, AtMs());
                    await Send(done).ConfigureAwait(false);
                    _log.Info("handsfree_done", ("conn", connectionId), ("requestId", id), ("commands", commands));
                    return true;
                case PingFrame:
                    await Send(Pong()).ConfigureAwait(false);
                    break;
                default:
                    await Send(new ErrorFrame(null, "PROTOCOL_ERROR", "Only audio may be sent during hands-free.")).ConfigureAwait(false);
                    break;
            }
        }
    }

    /// <summary>The command as the live decoder heard it, when re-transcription is off.</summary>
    private string Streamed(float[] audio)
    {
        using var decoder = _engine.CreateStreamingDecoder() ?? new OfflineRedecodeDecoder(_engine);
        decoder.Accept(audio);
        return decoder.Decode();
    }

    private enum HandsFreeState
    {
        Listening,
        Armed,
        Capturing,
        Speaking,
    }
}
