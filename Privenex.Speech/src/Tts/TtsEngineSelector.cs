namespace Privenex.Speech.Tts;

/// <summary>
/// Which TTS engines to try, in order. The eSpeak (GPL) Kokoro engine exists only in developer builds
/// compiled with PRIVENEX_DEV_GPL.
/// </summary>
public static class TtsEngineSelector
{
#if PRIVENEX_DEV_GPL
    public static bool DevGplCompiled { get; } = true;
#else
    public static bool DevGplCompiled { get; } = false;
#endif

    public static string Edition => DevGplCompiled ? "developer" : "standard";

    public static TtsPreference Parse(string name) => name switch
    {
        "auto" => TtsPreference.Auto,
        "kokoro" => TtsPreference.Kokoro,
        "windows" => TtsPreference.Windows,
        "off" => TtsPreference.Off,
        "kokoro-espeak-dev" => TtsPreference.KokoroEspeakDev,
        _ => throw new ArgumentException($"Unknown TTS engine '{name}'."),
    };

    public static IReadOnlyList<TtsEngineKind> Order(TtsPreference preference, bool devGplCompiled) => preference switch
    {
        TtsPreference.Auto => [TtsEngineKind.KokoroOpen, TtsEngineKind.WindowsVoice],
        TtsPreference.Kokoro => [TtsEngineKind.KokoroOpen],
        TtsPreference.Windows => [TtsEngineKind.WindowsVoice],
        TtsPreference.Off => [],
        TtsPreference.KokoroEspeakDev when devGplCompiled => [TtsEngineKind.KokoroEspeakDev],
        TtsPreference.KokoroEspeakDev => throw new NotSupportedException(
            "kokoro-espeak-dev is available in developer builds only."),
        _ => throw new ArgumentOutOfRangeException(nameof(preference)),
    };
}
