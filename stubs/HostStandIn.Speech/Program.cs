// Stand-in for the Host Service's speech client: reads the speech service's session file, connects and
// handshakes on its pipe, sends one request and prints every frame that comes back.
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Globalization;
using System.IO.Pipes;
using System.Text.Json;
using Privenex.Broker.Sdk;
using Privenex.Speech;

namespace HostStandIn.Speech;

internal static class Program
{
    private const string Usage =
        "HostStandIn.Speech [--session-dir <dir>] <command>\n"
        + "  ping\n"
        + "  transcribe <file>                 WAV, or raw 16 kHz mono PCM16\n"
        + "  synthesize <text> <out.wav> [--speed <x>]\n"
        + "  dictate <file> [--bad-seq]         --bad-seq skips a sequence number, then pings\n"
        + "  handsfree <file>";

    private const int ChunkSamples = 8000;

    public static async Task<int> Main(string[] args)
    {
        string sessionDir = SpeechSessionInfo.DefaultDirectory;
        float? speed = null;
        bool badSeq = false;
        var words = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--session-dir" when i + 1 < args.Length: sessionDir = args[++i]; break;
                case "--speed" when i + 1 < args.Length: speed = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--bad-seq": badSeq = true; break;
                default: words.Add(args[i]); break;
            }
        }

        int needed = words.Count == 0 ? -1 : words[0] switch
        {
            "ping" => 1, "transcribe" or "dictate" or "handsfree" => 2, "synthesize" => 3, _ => -1,
        };
        if (needed != words.Count)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        SpeechSessionInfo session;
        try
        {
            session = SpeechSecurity.ReadSessionFile(sessionDir) ?? throw new InvalidDataException("empty session file");
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException)
        {
            Console.Error.WriteLine($"No speech service session in {sessionDir}: {ex.Message}");
            return 1;
        }

        await using var pipe = new NamedPipeClientStream(".", session.PipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(5000);
        var outcome = await SpeechWire.ClientHandshakeAsync(pipe, Base64Url.DecodeFromChars(session.Key), CancellationToken.None);
        Console.WriteLine($"handshake {outcome}");
        if (outcome != HandshakeOutcome.Accepted)
        {
            return 1;
        }

        var client = new Client(pipe);
        switch (words[0])
        {
            case "ping":
                await client.Send(new PingFrame());
                await client.ReadOne();
                break;
            case "transcribe":
                await client.Send(new TranscribeFrame("t1", 16000, Convert.ToBase64String(Audio.FloatToPcm16(LoadAudio(words[1])))));
                await client.ReadOne();
                break;
            case "synthesize":
                await client.Send(new SynthesizeFrame("s1", words[1], speed));
                if (await client.ReadOne() is AudioFrame audio)
                {
                    await File.WriteAllBytesAsync(words[2], Convert.FromBase64String(audio.Data));
                    Console.WriteLine($"wrote {words[2]}");
                }
                break;
            case "dictate":
                await client.Send(new StreamStartFrame("d1", 16000, Partials: true));
                await client.Stream("d1", LoadAudio(words[1]), badSeq, new StreamEndFrame("d1"));
                break;
            case "handsfree":
                await client.Send(new KwsStartFrame("h1", 16000));
                await client.Stream("h1", LoadAudio(words[1]), badSeq, new KwsStopFrame("h1"));
                break;
        }
        return 0;
    }

    /// <summary>A WAV file (PCM16, any rate and channel count) or raw 16 kHz mono PCM16, as 16 kHz mono samples.</summary>
    private static float[] LoadAudio(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        if (bytes.Length < 12 || !bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8))
        {
            return Audio.Pcm16ToFloat(bytes);
        }

        int channels = 1, rate = 16000;
        for (int pos = 12; pos + 8 <= bytes.Length;)
        {
            int size = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(pos + 4));
            var id = bytes.AsSpan(pos, 4);
            if (id.SequenceEqual("fmt "u8))
            {
                channels = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(pos + 10));
                rate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(pos + 12));
            }
            else if (id.SequenceEqual("data"u8))
            {
                float[] all = Audio.Pcm16ToFloat(bytes[(pos + 8)..Math.Min(bytes.Length, pos + 8 + size)]);
                var mono = new float[all.Length / channels];
                for (int i = 0; i < mono.Length; i++)
                {
                    for (int c = 0; c < channels; c++) mono[i] += all[i * channels + c] / channels;
                }
                return Audio.Resample(mono, rate, 16000);
            }
            pos += 8 + size + (size & 1);
        }
        throw new InvalidDataException("WAV file has no data chunk.");
    }

    private sealed class Client(Stream pipe)
    {
        public Task Send(SpeechFrame frame) => SpeechWire.WriteAsync(pipe, frame, CancellationToken.None);

        public async Task<SpeechFrame?> ReadOne()
        {
            var frame = await SpeechWire.ReadAsync(pipe, CancellationToken.None);
            Console.WriteLine(frame switch
            {
                null => "(closed)",
                AudioFrame a => JsonSerializer.Serialize<SpeechFrame>(a with { Data = $"<{a.Data.Length} base64 chars>" }, SpeechProtocol.Json),
                _ => JsonSerializer.Serialize(frame, SpeechProtocol.Json),
            });
            return frame;
        }

        /// <summary>Sends the audio in 0.5 s chunks while printing what comes back, until done or an error for this stream.</summary>
        public async Task Stream(string id, float[] samples, bool badSeq, SpeechFrame end)
        {
            var started = await ReadOne();
            if (started is ErrorFrame)
            {
                return;
            }

            var reader = Task.Run(async () =>
            {
                while (await ReadOne() is { } frame && frame is not StreamDoneFrame
                       && !(frame is ErrorFrame e && e.RequestId == id))
                {
                }
            });
            long seq = 0;
            for (int i = 0; i < samples.Length && !reader.IsCompleted; i += ChunkSamples)
            {
                var chunk = samples[i..Math.Min(samples.Length, i + ChunkSamples)];
                await Send(new AudioChunkFrame(id, seq, Convert.ToBase64String(Audio.FloatToPcm16(chunk))));
                seq += badSeq && seq == 0 ? 2 : 1;
                if (badSeq && seq == 3)
                {
                    await reader;
                }
                await Task.Delay(50);
            }

            if (!reader.IsCompleted)
            {
                await Send(end);
            }
            await reader;
            if (badSeq)
            {
                await Send(new PingFrame());
                await ReadOne();
            }
        }
    }
}
