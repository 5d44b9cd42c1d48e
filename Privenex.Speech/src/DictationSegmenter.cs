namespace Privenex.Speech;

public enum SegmentEventKind
{
    Open,
    Close,
}

/// <summary>
/// Open carries the pre-roll and the first speech window; Close carries the whole segment, from its first
/// pre-roll sample to the end of its last speech window. Sample positions count from the stream's start.
/// </summary>
public sealed record SegmentEvent(SegmentEventKind Kind, int Index, float[] Samples, long StartSample, long EndSample);

/// <summary>
/// Cuts a window stream into utterances: a speech window opens a segment, <see cref="SegmenterOptions.EndSilenceWindows"/>
/// silent windows in a row close it, and <see cref="SegmenterOptions.MaxSegmentWindows"/> closes it regardless.
/// </summary>
public sealed class DictationSegmenter(SegmenterOptions options)
{
    private readonly Queue<float[]> _preroll = new();
    private readonly List<float> _segment = [];
    private long _position;
    private long _start;
    private long _lastSpeechEnd;
    private int _windows;
    private int _silence;
    private int _next;

    public bool IsOpen { get; private set; }
    public int ClosedCount { get; private set; }

    public IReadOnlyList<SegmentEvent> Push(float[] window, bool speech)
    {
        _position += window.Length;
        if (!IsOpen)
        {
            if (!speech)
            {
                _preroll.Enqueue(window);
                if (_preroll.Count > options.PrerollWindows) _preroll.Dequeue();
                return [];
            }

            IsOpen = true;
            _segment.Clear();
            foreach (var w in _preroll) _segment.AddRange(w);
            _preroll.Clear();
            _segment.AddRange(window);
            _start = _position - _segment.Count;
            _lastSpeechEnd = _position;
            _windows = 1;
            _silence = 0;
            return [new SegmentEvent(SegmentEventKind.Open, _next, [.. _segment], _start, _position)];
        }

        _segment.AddRange(window);
        _windows++;
        if (speech)
        {
            _silence = 0;
            _lastSpeechEnd = _position;
        }
        else
        {
            _silence++;
        }

        return _silence >= options.EndSilenceWindows || _windows >= options.MaxSegmentWindows ? [Close()] : [];
    }

    public SegmentEvent? Flush() => IsOpen ? Close() : null;

    private SegmentEvent Close()
    {
        IsOpen = false;
        ClosedCount++;
        var samples = _segment.GetRange(0, (int)(_lastSpeechEnd - _start)).ToArray();
        return new SegmentEvent(SegmentEventKind.Close, _next++, samples, _start, _lastSpeechEnd);
    }
}
