// Stand-in for sherpa-onnx's VoiceActivityDetector (Silero VAD): speech is a window whose RMS energy
// passes a gate set by the configured threshold.
namespace SherpaOnnx;

public class VoiceActivityDetector : IDisposable
{
    private readonly float _gate;
    private bool _speech;

    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds)
    {
        ModelFiles.Require(config.SileroVad.Model);
        _gate = config.SileroVad.Threshold * 0.04f;
    }

    public void AcceptWaveform(float[] samples)
    {
        double energy = 0;
        foreach (float x in samples) energy += x * x;
        _speech = samples.Length > 0 && Math.Sqrt(energy / samples.Length) > _gate;
    }

    public bool IsSpeechDetected() => _speech;

    public void Dispose() { }
}
