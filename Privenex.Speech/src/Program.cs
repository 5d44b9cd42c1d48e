/*
 * Parses command-line options, then runs the local speech service: takes a single-instance lock,
 * loads the model manifest, builds the engine while logging each model's status, optionally warms
 * it up, and serves requests until Ctrl+C. Exit codes are 0 for a normal stop or help, 2 for bad
 * arguments or an unreadable manifest, and 3 when another instance already holds the lock. Ctrl+C
 * is turned into cancellation of the server loop, so the server is still disposed on the way out.
 */
using System.Diagnostics;
using System.Globalization;
using Privenex.Speech.Tts;

namespace Privenex.Speech;

internal static class Program
{
    private const string Usage =
        "Privenex.Speech — local speech service (VAD + Parakeet STT + offline voice). Audio never leaves this PC.\n"
        + "  --models-dir <dir>    default %LOCALAPPDATA%\\PRIVENEX\\models\n"
        + "  --manifest <file>     default models.manifest.json next to the executable\n"
        + "  --session-dir <dir>   default %LOCALAPPDATA%\\PRIVENEX\\speech\n"
        + "  --threads <n>         CPU threads per model (default 4)\n"
        + "  --tts-engine <name>   auto (default) | kokoro | windows | off | kokoro-espeak-dev (developer builds only)\n"
        + "  --tts-voice <name>    Kokoro v1.0 voice (default bf_emma, British female; bf_isabella also shipped)\n"
        + "  --tts-speaker <sid>   developer eSpeak Kokoro v0.19 speaker id (default 7 = bf_emma)\n"
        + "  --no-warmup           skip the warm-up pass";

    public static async Task<int> Main(string[] args)
    {
        string modelsDir = ModelManifest.DefaultModelsDirectory;
        string manifestPath = ModelManifest.DefaultPath;
        string sessionDir = SpeechSessionInfo.DefaultDirectory;
        int threads = 4;
        int ttsSpeakerId = 7; // bf_emma
        TtsPreference ttsPreference = TtsPreference.Auto;
        string ttsVoice = "bf_emma"; // shipped Kokoro v1.0 voice
        bool warmup = true;

        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--models-dir": modelsDir = Next(args, ref i); break;
                    case "--manifest": manifestPath = Next(args, ref i); break;
                    case "--session-dir": sessionDir = Next(args, ref i); break;
                    // A non-numeric value throws FormatException, which the filter below reports
                    // with the usage text and exit code 2.
                    case "--threads": threads = int.Parse(Next(args, ref i), CultureInfo.InvariantCulture); break;
                    case "--tts-speaker": ttsSpeakerId = int.Parse(Next(args, ref i), CultureInfo.InvariantCulture); break;
                    case "--tts-engine": ttsPreference = TtsEngineSelector.Parse(Next(args, ref i)); break;
                    case "--tts-voice": ttsVoice = Next(args, ref i); break;
                    case "--no-warmup": warmup = false; break;
                    // Help returns at once, ignoring any arguments that come after it.
                    case "-h" or "--help": Console.WriteLine(Usage); return 0;
                    // Any token not listed here exits with 2, including a value left over after an
                    // option that takes none.
                    default: Console.Error.WriteLine($"Unknown argument {args[i]}.\n{Usage}"); return 2;
                }
            }

            // Fail before loading into an edition with no engines.
            TtsEngineSelector.Order(ttsPreference, TtsEngineSelector.DevGplCompiled);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or NotSupportedException)
        {
            Console.Error.WriteLine($"{ex.Message}\n{Usage}");
            return 2;
        }

        var log = new SpeechLog(Console.Error);
        using SingleInstance instance = SingleInstance.TryAcquire(SingleInstance.DefaultName);
        // A second copy exits before loading any models, so it never competes for the same session
        // directory.
        if (!instance.Acquired)
        {
            log.Warn("already_running");
            return 3;
        }

        ModelManifest manifest;
        try
        {
            manifest = ModelManifest.LoadForThisBuild(manifestPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.Json.JsonException)
        {
            Console.Error.WriteLine($"Cannot read the model manifest {manifestPath}: {ex.Message}\n{Usage}");
            return 2;
        }
        // Timing starts before the engine is built, so models_loaded includes model loading and
        // the per-model verification.
        var stopwatch = Stopwatch.StartNew();
        using SherpaSpeechEngine engine = new(
            new SpeechEngineOptions(modelsDir, manifest, threads, ttsSpeakerId, ttsPreference, ttsVoice),
            (role, status, ms) => log.Info("model", ("role", role), ("status", status), ("verifyMs", ms)));
        log.Info(
            "models_loaded",
            ("ms", stopwatch.ElapsedMilliseconds),
            ("threads", threads),
            ("edition", TtsEngineSelector.Edition),
            ("tts", TtsEngineNames.Id(engine.TtsKind)));
        if (warmup)
        {
            Warmup(engine, log);
        }

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Cancelling the event keeps the process alive so RunAsync can return normally and the
            // finally block can run.
            e.Cancel = true;
            cts.Cancel();
        };

        var server = new SpeechServer(new SpeechServerOptions(sessionDir), engine, log);
        try
        {
            server.Start();
            await server.RunAsync(cts.Token).ConfigureAwait(false);
            log.Info("stopped");
            return 0;
        }
        finally
        {
            // Runs whether RunAsync returns or throws, so the server is released on every exit
            // from the serving loop.
            await server.DisposeAsync();
        }
    }

    private static void Warmup(SherpaSpeechEngine engine, SpeechLog log)
    {
        // Best-effort: a failed warm-up pass is noted, never fatal — the first real request just
        // pays the cold-start cost instead.
        try
        {
            var stopwatch = Stopwatch.StartNew();
            float[] samples;
            if (engine.TtsReady)
            {
                // Synthesizing a short phrase warms the TTS engine and gives real speech for the
                // STT pass that follows.
                SynthesisResult warmTone = engine.Synthesize("Ready.", speed: 1.0f);
                // The TTS output rate can differ from the protocol's 16 kHz input rate, so it is
                // resampled before transcription.
                samples = Audio.Resample(warmTone.Samples, warmTone.SampleRate, SpeechProtocol.SampleRate);
            }
            else
            {
                samples = new float[SpeechProtocol.SampleRate]; // 1 s of silence — exercises the ORT graph without the TTS engine
            }
            if (engine.SttReady)
            {
                // When neither engine is ready, warm-up only logs the time taken.
                engine.Transcribe(samples);
            }
            log.Info("warmup", ("ms", stopwatch.ElapsedMilliseconds));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Only the exception type name is logged, not its message.
            log.Error("warmup_failed", ("exception", ex.GetType().Name));
        }
    }

    /// <summary>
    /// Returns the value that follows an option and advances the index past it, so the loop does
    /// not read it as an option; an option given last throws ArgumentException, which Main turns
    /// into exit code 2.
    /// </summary>
    private static string Next(string[] args, ref int index)
    {
        if (index + 1 >= args.Length)
        {
            throw new ArgumentException($"{args[index]} needs a value.");
        }
        return args[++index];
    }
}
