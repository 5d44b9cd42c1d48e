namespace Privenex.Speech.Tts;

/// <summary>
/// Which TTS backends are usable.
/// </summary>
public sealed record TtsAvailability(bool KokoroOpenModels, bool DevEspeakModels, bool WindowsEnglishVoice);
