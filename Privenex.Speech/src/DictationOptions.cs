namespace Privenex.Speech;

/// <summary>Dictation tunables: segmentation, the stream cap and the partial cadence.</summary>
public sealed record DictationOptions
{
    public SegmenterOptions Segmenter { get; init; } = new();

    /// <summary>The 20-minute stream cap at 16 kHz.</summary>
    public long MaxSamples { get; init; } = (long)SpeechProtocol.MaxStreamSeconds * SpeechProtocol.SampleRate;

    public TimeSpan StreamingInterval { get; init; } = TimeSpan.FromMilliseconds(200);
    public TimeSpan RedecodeInterval { get; init; } = TimeSpan.FromMilliseconds(600);
    public TimeSpan MaxInterval { get; init; } = TimeSpan.FromSeconds(2);
}

/// <summary>Segmentation in 512-sample (32 ms) windows.</summary>
public sealed record SegmenterOptions
{
    /// <summary>Windows kept before the first speech window and sent with the open event (320 ms).</summary>
    public int PrerollWindows { get; init; } = 10;

    /// <summary>Silent windows that close a segment (about 0.5 s).</summary>
    public int EndSilenceWindows { get; init; } = 16;

    /// <summary>A segment is closed at this length (about 30 s, the one-shot transcription cap).</summary>
    public int MaxSegmentWindows { get; init; } = SpeechProtocol.MaxAudioSamples / 512;
}
