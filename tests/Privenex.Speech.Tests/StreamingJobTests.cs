/*
 * Runs the server's streaming jobs over the pipe. Dictation yields timed final segments, and the
 * keyword loop reports wake hits and captured commands; both end with a done frame.
 * ToneCode.Encode turns text into 16 kHz samples that the engine decodes back, so the expected
 * transcripts are the encoded phrases split at each full stop. The harness sends the audio in
 * numbered one-second chunks. Further tests cover an out-of-order sequence number and a stream cut
 * off at its sample cap.
 */
using SherpaOnnx;
using static Privenex.Speech.Tests.SpeechHarness;

namespace Privenex.Speech.Tests;

public class StreamingJobTests
{
    [Fact]
    public async Task Dictating_two_phrases_gives_two_timed_finals_then_done()
    {
        await using var h = SpeechHarness.Start();
        await using var pipe = await h.ClientAsync();
        // The full stop leaves the silence that closes the first segment, so the two phrases
        // arrive as two finals.
        var speech = ToneCode.Encode("open the door. close the window", 1f, 16000);

        var started = await Ask<StreamStartedFrame>(pipe, new StreamStartFrame("d1", 16000, Partials: true));
        var frames = await Stream(pipe, "d1", speech, new StreamEndFrame("d1"));

        Assert.Equal(new StreamStartedFrame("d1", "streaming", 1200), started);
        var finals = frames.OfType<SegmentFinalFrame>().ToList();
        Assert.Equal(["open the door", "close the window"], finals.Select(f => f.Text));
        Assert.Equal([0, 1], finals.Select(f => f.Segment));
        // 40 ms a character, 0.8 s at the full stop; times are whole 32 ms windows, the second start 320 ms of pre-roll early.
        Assert.Equal([(0L, 512L), (1024L, 2016L)], finals.Select(f => (f.StartMs, f.EndMs)));
        // The done frame reports reason ended, two segments and the stream length in milliseconds,
        // samples*1000/16000.
        Assert.Equal(new StreamDoneFrame("d1", "ended", 2, speech.Length * 1000L / 16000), frames[^1]);
    }

    [Fact]
    public async Task Hands_free_hears_the_wake_word_then_the_command()
    {
        // The wake wait is cut to 40 windows so that the second wake word's wait runs out inside
        // the audio.
        await using var h = SpeechHarness.Start(o => o with { HandsFree = o.HandsFree with { WakeTimeoutWindows = 40 } });
        await using var pipe = await h.ClientAsync();
        // The second wake word hears no command: its timeout reports no speech of the first.
        var speech = ToneCode.Encode("hey computer. open the door. hey computer. . .", 1f, 16000);

        var started = await Ask<KwsStartedFrame>(pipe, new KwsStartFrame("h1", 16000));
        var frames = await Stream(pipe, "h1", speech, new KwsStopFrame("h1"));

        Assert.Equal(["hey computer"], started.Keywords);
        Assert.Collection(frames,
            f => Assert.Equal("hey computer", Assert.IsType<KwsHitFrame>(f).Keyword),
            f => Assert.IsType<KwsSpeechFrame>(f),
            f =>
            {
                var command = Assert.IsType<KwsCommandFrame>(f);
                // Cause is wake here, where the wake word started the capture, and arm in the
                // armed-loop test.
                Assert.Equal(("open the door", "silence", "wake"), (command.Text, command.Reason, command.Cause));
                Assert.True(command.SpeechMs > 0);
            },
            f => Assert.IsType<KwsHitFrame>(f),
            f =>
            {
                var timedOut = Assert.IsType<KwsCommandFrame>(f);
                Assert.Equal(("", 0L, "timeout"), (timedOut.Text, timedOut.SpeechMs, timedOut.Reason));
            },
            f => Assert.Equal(1, Assert.IsType<StreamDoneFrame>(f).Segments));
    }

    [Theory]
    [InlineData(true, 3000, "timeout", "")]
    [InlineData(false, 60000, "silence", "open the door")]
    public async Task An_armed_loop_captures_until_silence_or_times_out(bool verify, int timeoutMs, string reason, string text)
    {
        await using var h = SpeechHarness.Start(o => o with { HandsFree = o.HandsFree with { Verify = verify } });
        await using var pipe = await h.ClientAsync();
        // In the timeout case the six leading full stops put about 4.8 s of silence before the
        // phrase, so the 3 s arm runs out first; that case also turns Verify on. In the other case
        // the phrase starts at once, and the 60 s arm ends on the silence after it.
        var speech = ToneCode.Encode(timeoutMs == 3000 ? "...... open the door." : "open the door.", 1f, 16000);

        await Ask<KwsStartedFrame>(pipe, new KwsStartFrame("h1", 16000));
        await Send(pipe, new KwsArmFrame("h1", timeoutMs));
        // rearm is the first whole-second chunk start after the speech. For example, 40000 samples
        // gives (2+1)*16000 = 48000, so the second arm goes out exactly before a chunk, and zeros
        // pad the audio to one second past that point.
        int rearm = (speech.Length / 16000 + 1) * 16000;
        var frames = await Stream(pipe, "h1", [.. speech, .. new float[rearm + 16000 - speech.Length]], new KwsStopFrame("h1"),
            (rearm, new KwsArmFrame("h1", 500)));

        var commands = frames.OfType<KwsCommandFrame>().ToList();
        Assert.Equal((text, reason, "arm"), (commands[0].Text, commands[0].Reason, commands[0].Cause));
        // A second arm that hears only silence times out with no speech of its own.
        Assert.Equal(("", 0L, "timeout"), (commands[1].Text, commands[1].SpeechMs, commands[1].Reason));
    }

    [Theory]
    [InlineData("stream_start")]
    [InlineData("kws_start")]
    public async Task A_wrong_sequence_number_ends_the_stream_and_the_connection_stays_usable(string kind)
    {
        await using var h = SpeechHarness.Start();
        await using var pipe = await h.ClientAsync();
        // Ask<SpeechFrame> accepts whichever started frame the start request returns.
        await Ask<SpeechFrame>(pipe, kind == "kws_start" ? new KwsStartFrame("s", 16000) : new StreamStartFrame("s", 16000, false));

        await Send(pipe, new AudioChunkFrame("s", 0, ""));
        // Sequence 1 is skipped, so sequence 2 is out of order and ends the stream with BAD_AUDIO.
        var error = await Ask<ErrorFrame>(pipe, new AudioChunkFrame("s", 2, ""));

        Assert.Equal(new ErrorFrame("s", "BAD_AUDIO", "Audio chunks arrived out of order."), error);
        Assert.IsType<PongFrame>(await Ask<PongFrame>(pipe, new PingFrame()));
    }

    [Fact]
    public async Task A_stream_at_its_cap_is_done_unasked_and_its_end_is_not_answered_again()
    {
        // The cap is 16000 samples, which is one second at 16 kHz.
        await using var h = SpeechHarness.Start(o => o with { Dictation = new DictationOptions { MaxSamples = 16000 } });
        await using var pipe = await h.ClientAsync();
        await Ask<StreamStartedFrame>(pipe, new StreamStartFrame("c", 16000, false));

        // One chunk of 20000 samples at 2 bytes each goes past the cap, so the server sends done
        // without being asked. It reports reason limit, no segments and 1000 ms, the duration of
        // the 16000 capped samples.
        var done = await Ask<StreamDoneFrame>(pipe,
            new AudioChunkFrame("c", 0, Convert.ToBase64String(new byte[2 * 20000])));
        // The chunk and the end sent for the finished stream get no reply, since the next frame
        // read is the pong.
        await Send(pipe, new AudioChunkFrame("c", 1, ""));
        await Send(pipe, new StreamEndFrame("c"));

        Assert.Equal(new StreamDoneFrame("c", "limit", 0, 1000), done);
        Assert.IsType<PongFrame>(await Ask<PongFrame>(pipe, new PingFrame()));
    }
}
