/*
 * Checks two rules of the speech side. The first is ModelVerifier.Verify against one model file,
 * laid out in a temp directory with a chosen fault. The second is SpeechWire's framing, where a
 * 4-byte length comes before a JSON body that must match a known frame exactly. The last test uses
 * a stream whose reads never complete, to show that the server handshake gives up when its timeout
 * runs out.
 */
using System.Security.Cryptography;
using System.Text;
using Privenex.Broker.Sdk;

namespace Privenex.Speech.Tests;

public class RuleTests
{
    [Theory]
    [InlineData("ok", null)]
    [InlineData("missing", "missing: a.bin")]
    [InlineData("size", "size mismatch: a.bin")]
    [InlineData("hash", "sha256 mismatch: a.bin")]
    [InlineData("escape", "path escapes model dir: ../a.bin")]
    public void Model_verification_checks_place_presence_size_and_hash(string fault, string? problem)
    {
        // The entry's files live under subdirectory m. The escape case names ../a.bin, which
        // resolves outside m even though the real file exists inside it.
        var dir = Directory.CreateTempSubdirectory("verify").FullName;
        Directory.CreateDirectory(Path.Combine(dir, "m"));
        byte[] content = "model bytes"u8.ToArray();
        if (fault != "missing") File.WriteAllBytes(Path.Combine(dir, "m", "a.bin"), content);
        // Only the hash case hashes different bytes. The length still matches, so only the hash
        // comparison can fail.
        string sha = Convert.ToHexString(SHA256.HashData(fault == "hash" ? "model bytez"u8.ToArray() : content));
        var entry = new ModelEntry("m", "stt", "u", "l",
            [new ModelFile(fault == "escape" ? "../a.bin" : "a.bin", content.Length + (fault == "size" ? 1 : 0), sha)]);

        var result = ModelVerifier.Verify(dir, entry);

        Assert.Equal(problem is null, result.Ok);
        Assert.Equal(problem, result.Problem);
        // Bytes reports the verified total only on success, and 0 whenever there is a problem.
        Assert.Equal(problem is null ? content.Length : 0, result.Bytes);
        Directory.Delete(dir, recursive: true);
    }

    /// <summary>
    /// Unknown members, an unknown or missing type and a missing required field are all framing
    /// errors. The last body lists its members out of record order and still parses, and its empty
    /// pcm16 passes here because framing does not judge the audio.
    /// </summary>
    [Theory]
    [InlineData("len:8388609", true)]
    [InlineData("{\"type\":\"ping\",\"extra\":1}", true)]
    [InlineData("{\"type\":\"shout\"}", true)]
    [InlineData("{\"requestId\":\"r\"}", true)]
    [InlineData("{\"type\":\"transcribe\",\"requestId\":\"r\",\"sampleRate\":16000}", true)]
    [InlineData("truncated", true)]
    [InlineData("{\"sampleRate\":16000,\"pcm16\":\"\",\"type\":\"transcribe\",\"requestId\":\"r\"}", false)]
    public async Task Frames_are_length_prefixed_strict_json_within_the_size_limit(string body, bool bad)
    {
        var stream = new MemoryStream();
        byte[] json = Encoding.UTF8.GetBytes(body);
        // The len case declares a length and writes no body. The truncated case declares 100 bytes
        // but writes only its 9 text bytes, so the reader hits the end of the stream partway
        // through the body.
        int length = body.StartsWith("len:") ? int.Parse(body[4..]) : body == "truncated" ? 100 : json.Length;
        stream.Write(BitConverter.GetBytes(length));
        if (!body.StartsWith("len:")) stream.Write(json);
        stream.Position = 0;

        var read = SpeechWire.ReadAsync(stream, CancellationToken.None);

        if (bad) await Assert.ThrowsAsync<FramingException>(() => read);
        else Assert.Equal(new TranscribeFrame("r", 16000, ""), await read);
    }

    [Fact]
    public async Task The_server_handshake_times_out_on_a_silent_client()
    {
        // The client never sends anything, so only the 100 ms timeout can end the handshake.
        var outcome = await SpeechWire.ServerHandshakeAsync(new SilentStream(), new byte[32], "0.1.0",
            TimeSpan.FromMilliseconds(100), CancellationToken.None);

        Assert.Equal(HandshakeOutcome.Timeout, outcome);
    }

    private sealed class SilentStream : MemoryStream
    {
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // The read never returns data and waits until its token is cancelled, so the
            // handshake's timeout is the only way out.
            await Task.Delay(Timeout.Infinite, cancellationToken);
            return 0;
        }
    }
}
