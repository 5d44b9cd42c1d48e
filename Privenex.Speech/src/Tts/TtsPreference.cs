/*
 * Parsed from text by TtsEngineSelector, whose Order maps it to the engines to try.
 */
namespace Privenex.Speech.Tts;

/// <summary>The <c>--tts-engine</c> choice.</summary>
public enum TtsPreference
{
    Auto,
    Kokoro,
    Windows,
    Off,
    KokoroEspeakDev,
}
