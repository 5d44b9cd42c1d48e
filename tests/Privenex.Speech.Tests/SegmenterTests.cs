/*
 * Drives DictationSegmenter with 512-sample windows in which every sample equals the window's
 * 1-based number. Because of this, the first sample of each window in a segment shows which
 * windows the segment holds. The options give 2 windows of pre-roll, close a segment after 3
 * silent windows and cap it at 6 windows.
 */
namespace Privenex.Speech.Tests;

public class SegmenterTests
{
    private static readonly SegmenterOptions Options = new() { PrerollWindows = 2, EndSilenceWindows = 3, MaxSegmentWindows = 6 };

    private static float[] W(int n) => Enumerable.Repeat((float)n, 512).ToArray();

    /// <summary>Pushes windows numbered from 1 with the given speech flags ('s' speech, '.' silence) and lists the events.</summary>
    private static List<SegmentEvent> Run(DictationSegmenter segmenter, string flags) =>
        flags.Select((c, i) => segmenter.Push(W(i + 1), c == 's')).SelectMany(e => e).ToList();

    [Fact]
    public void Speech_opens_a_segment_with_its_preroll_and_silence_closes_it_at_the_last_speech()
    {
        var segmenter = new DictationSegmenter(Options);

        // Traced: speech at window 4 opens with pre-roll windows 2 and 3, so the segment starts at
        // sample 512. Speech at window 7 bridges the silence at window 6. Silence at windows 8, 9
        // and 10 closes the segment at the end of window 7, which is 7*512. Speech at window 11
        // then opens segment 1.
        var events = Run(segmenter, "...ss.s...s");

        Assert.Equal(SegmentEventKind.Open, events[0].Kind);
        Assert.Equal((0, 512L, 4 * 512L), (events[0].Index, events[0].StartSample, events[0].EndSample));
        Assert.Equal([2f, 3f, 4f], events[0].Samples.Where((_, i) => i % 512 == 0));
        Assert.Equal(SegmentEventKind.Close, events[1].Kind);
        Assert.Equal((0, 512L, 7 * 512L), (events[1].Index, events[1].StartSample, events[1].EndSample));
        Assert.Equal([2f, 3f, 4f, 5f, 6f, 7f], events[1].Samples.Where((_, i) => i % 512 == 0));
        Assert.Equal((SegmentEventKind.Open, 1), (events[2].Kind, events[2].Index));
        Assert.Equal(3, events.Count);
        Assert.True(segmenter.IsOpen);
        Assert.Equal(1, segmenter.ClosedCount);
    }

    [Fact]
    public void A_segment_is_closed_at_its_maximum_length_and_the_next_speech_opens_another()
    {
        var segmenter = new DictationSegmenter(Options);

        // With eight speech windows, the cap closes the first segment at the end of window 6. The
        // next segment starts exactly there, with no pre-roll overlapping the closed one.
        var events = Run(segmenter, "ssssssss");

        Assert.Equal([SegmentEventKind.Open, SegmentEventKind.Close, SegmentEventKind.Open], events.Select(e => e.Kind));
        Assert.Equal(6 * 512L, events[1].EndSample);
        Assert.Equal(6 * 512L, events[2].StartSample);
    }

    [Fact]
    public void Flush_closes_an_open_segment_and_nothing_otherwise()
    {
        var segmenter = new DictationSegmenter(Options);
        Assert.Null(segmenter.Flush());
        // No window comes before the speech, so the segment starts at 0 with no pre-roll. Flush
        // ends it at the last speech window (2*512), not at the trailing silent one.
        Run(segmenter, "ss.");

        var last = segmenter.Flush();

        Assert.Equal((SegmentEventKind.Close, 0L, 2 * 512L), (last!.Kind, last.StartSample, last.EndSample));
        Assert.False(segmenter.IsOpen);
        Assert.Null(segmenter.Flush());
    }
}
