// Stand-in for sherpa-onnx's OfflineTts (Kokoro): writes each character of the text as a ToneCode tone.
namespace SherpaOnnx;

public class OfflineTtsGeneratedAudio(float[] samples, int sampleRate)
{
    public float[] Samples { get; } = samples;
    public int SampleRate { get; } = sampleRate;
}

public class OfflineTts : IDisposable
{
    public OfflineTts(OfflineTtsConfig config)
    {
        var k = config.Model.Kokoro;
        ModelFiles.Require(k.Model, k.Voices, k.Tokens);
        if (k.DataDir.Length > 0 && !Directory.Exists(k.DataDir)) throw new DirectoryNotFoundException(k.DataDir);
    }

    /// <summary>Kokoro's output rate.</summary>
    public int SampleRate => 24000;

    public OfflineTtsGeneratedAudio Generate(string text, float speed, int speakerId) =>
        new(ToneCode.Encode(text, speed, SampleRate), SampleRate);

    public void Dispose() { }
}
