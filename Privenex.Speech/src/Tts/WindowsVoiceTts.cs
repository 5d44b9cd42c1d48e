/*
 * TryCreate returns null off Windows or when no enabled voice has an English culture; otherwise it
 * selects one, trying en-GB female first, then any en-GB voice, then any culture starting "en-".
 * Synthesize renders the text as 22050 Hz 16-bit mono PCM into a memory stream and converts it to
 * float samples, always on the one synthesizer chosen at creation.
 */
using System.Speech.AudioFormat;
using System.Speech.Synthesis;

namespace Privenex.Speech.Tts;

/// <summary>An installed Windows English voice (SAPI), preferring a British female one. Windows only.</summary>
internal sealed class WindowsVoiceTts : IDisposable
{
    private const int SampleRate = 22050;
    private readonly SpeechSynthesizer _synth;
    /// <summary>
    /// Serialises Synthesize calls, since each one sets the shared synthesizer's output stream and
    /// rate before speaking.
    /// </summary>
    private readonly Lock _lock = new();

    private WindowsVoiceTts(SpeechSynthesizer synth) => _synth = synth;

    public static WindowsVoiceTts? TryCreate()
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        var synth = new SpeechSynthesizer();
        var voices = synth.GetInstalledVoices().Where(v => v.Enabled)
            .Select(v => new VoiceCandidate(v.VoiceInfo.Name, v.VoiceInfo.Culture.Name, v.VoiceInfo.Gender == VoiceGender.Female))
            .ToList();
        var pick = voices.FirstOrDefault(v => v.Culture == "en-GB" && v.Female)
                   ?? voices.FirstOrDefault(v => v.Culture == "en-GB")
                   ?? voices.FirstOrDefault(v => v.Culture.StartsWith("en-", StringComparison.Ordinal));
        if (pick is null)
        {
            synth.Dispose();
            return null;
        }

        synth.SelectVoice(pick.Name);
        return new WindowsVoiceTts(synth);
    }

    public SynthesisResult Synthesize(string text, float speed)
    {
        using var pcm = new MemoryStream();
        lock (_lock)
        {
            _synth.SetOutputToAudioStream(pcm, new SpeechAudioFormatInfo(SampleRate, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
            // SAPI rates run -10..10; 0.8..1.3 maps to -2..3.
            _synth.Rate = (int)Math.Round((speed - 1f) * 10f);
            _synth.Speak(text);
            // Detaches the stream before the using block disposes it, so the synthesizer keeps no
            // reference to a closed stream.
            _synth.SetOutputToNull();
        }
        return new SynthesisResult(Audio.Pcm16ToFloat(pcm.ToArray()), SampleRate);
    }

    public void Dispose() => _synth.Dispose();
}
