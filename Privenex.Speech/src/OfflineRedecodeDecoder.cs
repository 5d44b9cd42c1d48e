/*
 * Gives live partial text without a streaming model by buffering every accepted sample and running
 * a full transcription of the whole buffer on each Decode, until Reset clears it.
 */
namespace Privenex.Speech;

/// <summary>Partials without a streaming model: every decode re-transcribes the whole open segment.</summary>
public sealed class OfflineRedecodeDecoder(ISpeechEngine engine) : IStreamingDecoder
{
    private readonly List<float> _samples = [];
    private readonly Lock _lock = new();

    public void Accept(float[] samples16k)
    {
        lock (_lock) _samples.AddRange(samples16k);
    }

    public string Decode()
    {
        float[] all;
        // A snapshot is taken under the lock, so the slow Transcribe call runs without blocking
        // Accept.
        lock (_lock) all = [.. _samples];
        return all.Length == 0 ? string.Empty : engine.Transcribe(all).Text;
    }

    public void Reset()
    {
        lock (_lock) _samples.Clear();
    }

    public void Dispose()
    {
    }
}
