namespace Privenex.Speech.Tts;

/// <summary>The TTS engine actually running; <see cref="TtsEngineNames.Id"/> gives its log name.</summary>
public enum TtsEngineKind
{
    None,
    KokoroOpen,
    WindowsVoice,
    KokoroEspeakDev,
}
