namespace Privenex.Speech;

/// <summary>
/// The outcome of a synthesis: the audio samples and the sample rate they were produced at.
/// </summary>
public sealed record SynthesisResult(float[] Samples, int SampleRate);
