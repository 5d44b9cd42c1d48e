/*
 * Exercises the speech server's request and reply jobs over a real pipe. Each test starts its own
 * harness, connects through the handshake and trades frames with Ask. A refused request comes back
 * as an ErrorFrame that carries the request id while the connection keeps serving, whereas a
 * malformed frame or a wrong session key ends the connection. The last test checks that only the
 * owning server removes the session file, when it shuts down.
 */
using System.Buffers.Binary;
using Privenex.Broker.Sdk;
using static Privenex.Speech.Tests.SpeechHarness;

namespace Privenex.Speech.Tests;

public class ServiceJobTests
{
    [Fact]
    public async Task Ping_answers_with_the_ready_flags()
    {
        await using var h = SpeechHarness.Start();
        await using var pipe = await h.ClientAsync();

        var pong = await Ask<PongFrame>(pipe, new PingFrame());

        Assert.Equal(new PongFrame(true, true, true, SpeechServer.Version, true, true, true), pong);
    }

    [Fact]
    public async Task Synthesized_hello_world_transcribes_back()
    {
        await using var h = SpeechHarness.Start();
        await using var pipe = await h.ClientAsync();

        var audio = await Ask<AudioFrame>(pipe, new SynthesizeFrame("s1", "Hello world"));
        byte[] wav = Convert.FromBase64String(audio.Data);
        Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
        // The synthesized audio is read as a canonical WAV: the sample rate sits at byte offset 24
        // and 16-bit PCM starts at byte 44. It is then resampled to the 16 kHz rate it is sent
        // back at.
        int rate = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(24));
        float[] speech = Audio.Resample(Audio.Pcm16ToFloat(wav[44..]), rate, 16000);
        var transcript = await Ask<TranscriptFrame>(pipe,
            new TranscribeFrame("t1", 16000, Convert.ToBase64String(Audio.FloatToPcm16(speech))));

        Assert.Equal("hello world", transcript.Text);
        // Duration is the sent samples in whole milliseconds at 16 kHz; for example, 24000 samples
        // gives 1500 ms.
        Assert.Equal(speech.Length * 1000L / 16000, transcript.DurationMs);
        Assert.InRange(transcript.SpeechMs, 1, transcript.DurationMs);
    }

    [Theory]
    [InlineData("no audio", "BAD_AUDIO")]
    [InlineData("31 s", "AUDIO_TOO_LONG")]
    [InlineData("8 kHz", "BAD_AUDIO")]
    [InlineData("no text", "BAD_REQUEST")]
    [InlineData("speed 2", "BAD_REQUEST")]
    [InlineData("no id", "BAD_REQUEST")]
    public async Task Bad_requests_are_refused_with_their_code(string input, string code)
    {
        await using var h = SpeechHarness.Start();
        await using var pipe = await h.ClientAsync();
        // The 31 s case is 31 seconds of 16-bit audio at 16 kHz (31*16000*2 bytes). The 8 kHz rate
        // is refused as bad audio, and blank text, speed 2 and a null id are request errors.
        SpeechFrame request = input switch
        {
            "no audio" => new TranscribeFrame("r", 16000, ""),
            "31 s" => new TranscribeFrame("r", 16000, Convert.ToBase64String(new byte[31 * 16000 * 2])),
            "8 kHz" => new TranscribeFrame("r", 8000, Convert.ToBase64String(new byte[2])),
            "no text" => new SynthesizeFrame("r", " "),
            "speed 2" => new SynthesizeFrame("r", "hi", 2f),
            _ => new SynthesizeFrame(null, "hi"),
        };

        var error = await Ask<ErrorFrame>(pipe, request);

        Assert.Equal(code, error.Code);
        // A null id cannot be echoed, so that error carries no request id. The ping that follows
        // proves a refused request leaves the connection open.
        Assert.Equal(input == "no id" ? null : "r", error.RequestId);
        Assert.IsType<PongFrame>(await Ask<PongFrame>(pipe, new PingFrame()));
    }

    [Fact]
    public async Task A_client_without_the_session_key_is_closed_unanswered()
    {
        await using var h = SpeechHarness.Start();

        // When the client presents a key other than the session's, the server closes the
        // connection without replying.
        var (pipe, outcome) = await h.ConnectAsync(new byte[32]);
        await using var _ = pipe;

        Assert.Equal(HandshakeOutcome.Closed, outcome);
    }

    [Fact]
    public async Task A_malformed_frame_gets_a_protocol_error_and_the_connection_closes()
    {
        await using var h = SpeechHarness.Start();
        await using var pipe = await h.ClientAsync();

        // The frame is a length of 2 in little-endian order followed by the body {}, which has no
        // frame type.
        await pipe.WriteAsync(new byte[] { 2, 0, 0, 0, (byte)'{', (byte)'}' });

        Assert.Equal("PROTOCOL_ERROR", Assert.IsType<ErrorFrame>(await Read(pipe)).Code);
        // Null means the stream ended, because the server hangs up after the protocol error.
        Assert.Null(await Read(pipe));
    }

    [Fact]
    public async Task Stopping_the_server_removes_its_own_session_file_only()
    {
        var h = SpeechHarness.Start();
        string path = h.Server.SessionFilePath!;
        await using (h.ConfigureAwait(false))
        {
            // Claiming another process id makes the file look unowned, so the delete must leave it
            // in place. Disposing the harness at the end of the block stops the server, which
            // removes its own file.
            SpeechSecurity.DeleteSessionFileIfOwned(path, h.Server.Session with { ProcessId = -1 });
            Assert.True(File.Exists(path));
        }
        Assert.False(File.Exists(path));
    }
}
