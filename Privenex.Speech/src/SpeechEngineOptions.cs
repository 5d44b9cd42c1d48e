using Privenex.Speech.Tts;

namespace Privenex.Speech;

/// <summary>Configuration for constructing a <see cref="SherpaSpeechEngine"/>.</summary>
public sealed record SpeechEngineOptions(
    string ModelsDirectory,
    ModelManifest Manifest,
    int Threads = 4,
    int TtsSpeakerId = 7,
    TtsPreference TtsPreference = TtsPreference.Auto,
    string TtsVoice = "bf_emma");
