/*
 * Loads the sherpa-onnx models behind the speech service. Each role goes through Load, which looks
 * up its manifest entry, verifies the files, builds the model and reports a status through
 * onModel. A null result leaves that role's field null, which is exactly what the readiness
 * properties test. TTS is picked by walking the preference order until one engine loads. The
 * loaded models are shared, while each CreateSpeechDetector, CreateStreamingDecoder or
 * CreateKeywordDetector call wraps its own per-caller state around them.
 */
using System.Diagnostics;
using Privenex.Speech.Tts;
using SherpaOnnx;

namespace Privenex.Speech;

/// <summary>
/// The sherpa-onnx models, found by role in the manifest and verified before loading: "vad" (Silero),
/// "stt" (Parakeet), "stt-streaming" (live partials), "kws" (wake words), "tts" (Kokoro v1.0) and, in
/// developer builds, "tts-dev" (Kokoro v0.19 with eSpeak). A role that is absent or fails stays not ready.
/// </summary>
public sealed class SherpaSpeechEngine : ISpeechEngine, IDisposable
{
    /// <summary>Speaker ids of the shipped Kokoro v1.0 voices.</summary>
    private static readonly Dictionary<string, int> KokoroVoices = new(StringComparer.Ordinal)
    {
        ["bf_emma"] = 21,
        ["bf_isabella"] = 22,
    };

    private readonly SpeechEngineOptions _options;
    private readonly Action<string, string, long> _onModel;
    /// <summary>
    /// Only the VAD model path is kept, because each detector builds its own VoiceActivityDetector
    /// with its own history.
    /// </summary>
    private readonly string? _vadModel;
    private readonly OfflineRecognizer? _stt;
    private readonly OnlineRecognizer? _streaming;
    private readonly KeywordSpotter? _kws;
    private readonly OfflineTts? _kokoro;
    private readonly WindowsVoiceTts? _windowsVoice;
    /// <summary>
    /// This is set during TTS selection and passed to every Kokoro Generate call.
    /// </summary>
    private readonly int _speakerId;
    /// <summary>
    /// Serializes Generate calls on the one shared OfflineTts.
    /// </summary>
    private readonly Lock _ttsLock = new();

    public SherpaSpeechEngine(SpeechEngineOptions options, Action<string, string, long> onModel)
    {
        _options = options;
        _onModel = onModel;
        // A probe detector is built and disposed right away, so a VAD model that cannot be
        // constructed is reported as load_failed now instead of failing later.
        _vadModel = Load("vad", e =>
        {
            var model = ModelVerifier.PathOf(options.ModelsDirectory, e, "silero_vad.onnx");
            using var probe = new VoiceActivityDetector(VadConfig(model), 1f);
            return model;
        });
        // The ".int8.onnx" suffix makes OfflineModel pick encoder.int8.onnx, decoder.int8.onnx and
        // joiner.int8.onnx.
        _stt = Load("stt", e => new OfflineRecognizer(new OfflineRecognizerConfig
        {
            ModelConfig = OfflineModel(e, ".int8.onnx"),
        }));
        _streaming = Load("stt-streaming", e => new OnlineRecognizer(new OnlineRecognizerConfig
        {
            ModelConfig = OnlineModel(e),
        }));
        _kws = Load("kws", e => new KeywordSpotter(new KeywordSpotterConfig
        {
            ModelConfig = OnlineModel(e),
            KeywordsFile = ModelVerifier.PathOf(options.ModelsDirectory, e, "keywords.txt"),
        }));
        if (_kws is not null)
        {
            // The null-forgiving Find is safe here, because _kws is non-null only when Load found
            // a "kws" entry. Each word is the text after the first '@', trimmed, with underscores
            // made spaces, so "... @hey_there" yields "hey there". Lines without '@' are dropped.
            var file = ModelVerifier.PathOf(options.ModelsDirectory, options.Manifest.Find("kws")!, "keywords.txt");
            Keywords = File.ReadLines(file)
                .Select(line => line.IndexOf('@') is var at and >= 0 ? line[(at + 1)..].Trim().Replace('_', ' ') : "")
                .Where(word => word.Length > 0)
                .ToList();
        }

        // Engines are tried in preference order, and the first one that ends up loaded sets
        // TtsKind.
        foreach (var kind in TtsEngineSelector.Order(options.TtsPreference, TtsEngineSelector.DevGplCompiled))
        {
            if (kind == TtsEngineKind.KokoroOpen)
            {
                // An unknown voice name skips Kokoro v1.0, reports unknown_voice and moves on to
                // the next kind.
                if (!KokoroVoices.TryGetValue(options.TtsVoice, out _speakerId))
                {
                    onModel("tts", "unknown_voice", 0);
                    continue;
                }
                _kokoro = Load("tts", e => new OfflineTts(KokoroConfig(e, dataDir: "")));
            }
            else if (kind == TtsEngineKind.KokoroEspeakDev)
            {
                // The developer variant takes its numeric speaker id directly from the options and
                // also needs the espeak-ng-data directory.
                _speakerId = options.TtsSpeakerId;
                _kokoro = Load("tts-dev", e => new OfflineTts(KokoroConfig(e,
                    ModelVerifier.PathOf(options.ModelsDirectory, e, "espeak-ng-data"))));
            }
            else if (kind == TtsEngineKind.WindowsVoice)
            {
                _windowsVoice = WindowsVoiceTts.TryCreate();
                onModel("tts-windows", _windowsVoice is null ? "unavailable" : "ok", 0);
            }

            // A failed Load leaves both fields null, so the loop tries the next kind.
            if (_kokoro is not null || _windowsVoice is not null)
            {
                TtsKind = kind;
                break;
            }
        }
    }

    public bool SttReady => _stt is not null;
    public bool TtsReady => _kokoro is not null || _windowsVoice is not null;
    public bool VadReady => _vadModel is not null;
    public bool LivePartialsReady => _streaming is not null;
    /// <summary>
    /// Wake-word detection also needs the VAD model, not just the spotter.
    /// </summary>
    public bool WakeWordReady => _kws is not null && _vadModel is not null;
    /// <summary>
    /// This stays None when no TTS engine loaded.
    /// </summary>
    public TtsEngineKind TtsKind { get; } = TtsEngineKind.None;
    public IReadOnlyList<string> Keywords { get; } = [];

    public TranscriptionResult Transcribe(float[] samples16k)
    {
        if (_stt is null)
        {
            throw new ModelMissingException("stt");
        }

        // Each call gets its own stream, so transcriptions share no decoder state.
        using var stream = _stt.CreateStream();
        stream.AcceptWaveform(SpeechProtocol.SampleRate, samples16k);
        _stt.Decode(stream);
        // By default the speech length is the whole clip; 32000 samples is 2000 ms.
        long speechMs = (long)samples16k.Length * 1000 / SpeechProtocol.SampleRate;
        if (_vadModel is not null)
        {
            using var vad = CreateSpeechDetector();
            int windows = 0;
            // Only full 512-sample windows are fed, so 1000 samples gives one window and the
            // remaining 488 are not checked.
            for (int i = 0; i + 512 <= samples16k.Length; i += 512)
            {
                windows += vad.Accept(samples16k[i..(i + 512)]) ? 1 : 0;
            }
            // Each speech window adds 32 ms, so 10 speech windows give 320 ms.
            speechMs = windows * 512L * 1000 / SpeechProtocol.SampleRate;
        }
        return new TranscriptionResult(stream.Result.Text.Trim(), speechMs);
    }

    public SynthesisResult Synthesize(string text, float speed)
    {
        // Kokoro is used first when loaded, then the Windows voice. With neither,
        // ModelMissingException is thrown.
        if (_kokoro is not null)
        {
            OfflineTtsGeneratedAudio audio;
            lock (_ttsLock)
            {
                audio = _kokoro.Generate(text, speed, _speakerId);
            }
            return new SynthesisResult(audio.Samples, audio.SampleRate);
        }

        return _windowsVoice?.Synthesize(text, speed) ?? throw new ModelMissingException("tts");
    }

    /// <summary>Without a VAD model every window counts as speech, so segments end only at their length cap.</summary>
    public ISpeechDetector CreateSpeechDetector() =>
        _vadModel is null ? new AlwaysSpeech() : new VadDetector(new VoiceActivityDetector(VadConfig(_vadModel), 1f));

    /// <summary>
    /// This returns null when no streaming model loaded.
    /// </summary>
    public IStreamingDecoder? CreateStreamingDecoder() =>
        _streaming is null ? null : new OnlineStreamingDecoder(_streaming);

    /// <summary>
    /// A missing spotter throws at creation, not on each Accept.
    /// </summary>
    public IKeywordDetector CreateKeywordDetector() =>
        new SpotterDetector(_kws ?? throw new ModelMissingException("kws"));

    /// <summary>
    /// The VAD needs no disposal here, because only its path is held.
    /// </summary>
    public void Dispose()
    {
        _stt?.Dispose();
        _streaming?.Dispose();
        _kws?.Dispose();
        _kokoro?.Dispose();
        _windowsVoice?.Dispose();
    }

    /// <summary>
    /// Statuses reported are "absent", the verifier's problem or "failed", "load_failed" and "ok",
    /// each with the verification time. An OutOfMemoryException is never swallowed.
    /// </summary>
    private T? Load<T>(string role, Func<ModelEntry, T> load) where T : class
    {
        var entry = _options.Manifest.Find(role);
        if (entry is null)
        {
            _onModel(role, "absent", 0);
            return null;
        }

        var stopwatch = Stopwatch.StartNew();
        ModelVerification verification;
        try
        {
            verification = ModelVerifier.Verify(_options.ModelsDirectory, entry);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // An exception during verification counts as a failed check with the problem
            // "unverifiable".
            verification = new ModelVerification(entry.Name, false, "unverifiable", 0);
        }

        long verifyMs = stopwatch.ElapsedMilliseconds;
        if (!verification.Ok)
        {
            _onModel(role, verification.Problem ?? "failed", verifyMs);
            return null;
        }

        try
        {
            // "ok" is reported only after the model is constructed.
            var loaded = load(entry);
            _onModel(role, "ok", verifyMs);
            return loaded;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _onModel(role, "load_failed", verifyMs);
            return null;
        }
    }

    private OfflineModelConfig OfflineModel(ModelEntry e, string suffix)
    {
        // The tokens and transducer paths resolve inside the entry's folder under the models
        // directory, with the model type fixed to nemo_transducer.
        var model = new OfflineModelConfig { Tokens = ModelVerifier.PathOf(_options.ModelsDirectory, e, "tokens.txt"),
            NumThreads = _options.Threads, ModelType = "nemo_transducer" };
        model.Transducer.Encoder = ModelVerifier.PathOf(_options.ModelsDirectory, e, "encoder" + suffix);
        model.Transducer.Decoder = ModelVerifier.PathOf(_options.ModelsDirectory, e, "decoder" + suffix);
        model.Transducer.Joiner = ModelVerifier.PathOf(_options.ModelsDirectory, e, "joiner" + suffix);
        return model;
    }

    private OnlineModelConfig OnlineModel(ModelEntry e)
    {
        var model = new OnlineModelConfig { Tokens = ModelVerifier.PathOf(_options.ModelsDirectory, e, "tokens.txt"),
            NumThreads = _options.Threads };
        // Online models use the plain .onnx names with no suffix.
        model.Transducer.Encoder = ModelVerifier.PathOf(_options.ModelsDirectory, e, "encoder.onnx");
        model.Transducer.Decoder = ModelVerifier.PathOf(_options.ModelsDirectory, e, "decoder.onnx");
        model.Transducer.Joiner = ModelVerifier.PathOf(_options.ModelsDirectory, e, "joiner.onnx");
        return model;
    }

    private OfflineTtsConfig KokoroConfig(ModelEntry e, string dataDir)
    {
        var config = new OfflineTtsConfig();
        config.Model.NumThreads = _options.Threads;
        config.Model.Kokoro.Model = ModelVerifier.PathOf(_options.ModelsDirectory, e, "model.onnx");
        config.Model.Kokoro.Voices = ModelVerifier.PathOf(_options.ModelsDirectory, e, "voices.bin");
        config.Model.Kokoro.Tokens = ModelVerifier.PathOf(_options.ModelsDirectory, e, "tokens.txt");
        config.Model.Kokoro.DataDir = dataDir;
        return config;
    }

    private VadModelConfig VadConfig(string model)
    {
        var config = new VadModelConfig { NumThreads = _options.Threads };
        config.SileroVad.Model = model;
        return config;
    }

    private sealed class VadDetector(VoiceActivityDetector vad) : ISpeechDetector
    {
        public bool Accept(float[] window512)
        {
            vad.AcceptWaveform(window512);
            // The result is the detector's speech state after this window, which depends on all
            // the windows it has seen before.
            return vad.IsSpeechDetected();
        }

        public void Dispose() => vad.Dispose();
    }

    private sealed class AlwaysSpeech : ISpeechDetector
    {
        public bool Accept(float[] window512) => true;

        public void Dispose()
        {
        }
    }

    private sealed class SpotterDetector(KeywordSpotter spotter) : IKeywordDetector
    {
        /// <summary>
        /// There is one stream per detector, so audio accumulates across Accept calls until a hit
        /// or Reset.
        /// </summary>
        private readonly OnlineStream _stream = spotter.CreateStream();

        public string? Accept(float[] samples16k)
        {
            _stream.AcceptWaveform(SpeechProtocol.SampleRate, samples16k);
            // Frames are decoded while ready. On the first non-empty keyword the stream is reset
            // and the keyword returned, and frames still ready are left for the next Accept.
            while (spotter.IsReady(_stream))
            {
                spotter.Decode(_stream);
                var keyword = spotter.GetResult(_stream).Keyword;
                if (keyword.Length > 0)
                {
                    spotter.Reset(_stream);
                    // Underscores become spaces, the same form used in the Keywords list.
                    return keyword.Replace('_', ' ');
                }
            }
            return null;
        }

        public void Reset() => spotter.Reset(_stream);

        public void Dispose() => _stream.Dispose();
    }
}
