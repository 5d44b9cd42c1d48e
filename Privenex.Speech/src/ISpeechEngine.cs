namespace Privenex.Speech;

/// <summary>The models behind the service; a model that is not ready makes its calls throw <see cref="ModelMissingException"/>.</summary>
public interface ISpeechEngine
{
    bool SttReady { get; }
    bool TtsReady { get; }
    bool VadReady { get; }
    bool LivePartialsReady { get; }
    bool WakeWordReady { get; }

    /// <summary>The wake words the keyword spotter listens for.</summary>
    IReadOnlyList<string> Keywords { get; }

    TranscriptionResult Transcribe(float[] samples16k);

    SynthesisResult Synthesize(string text, float speed);

    ISpeechDetector CreateSpeechDetector();

    /// <summary>Null when no streaming model is installed.</summary>
    IStreamingDecoder? CreateStreamingDecoder();

    IKeywordDetector CreateKeywordDetector();
}

/// <summary>Voice activity per 512-sample window, with its own history.</summary>
public interface ISpeechDetector : IDisposable
{
    bool Accept(float[] window512);
}

/// <summary>Live text for the audio accepted since the last reset.</summary>
public interface IStreamingDecoder : IDisposable
{
    void Accept(float[] samples16k);

    string Decode();

    void Reset();
}

/// <summary>Wake-word spotting over 16 kHz audio.</summary>
public interface IKeywordDetector : IDisposable
{
    /// <summary>The keyword heard by the end of these samples, or null.</summary>
    string? Accept(float[] samples16k);

    void Reset();
}
