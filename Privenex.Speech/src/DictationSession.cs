using System.Collections.Immutable;
using System.Threading.Channels;

namespace Privenex.Speech;

/// <summary>
/// One dictation stream: samples in → VAD → segmenter → per-segment final
/// decode (worker) + optional latest-wins partial decode (pump) → text frames
/// out.
///
/// Threading & ordering: every frame for a stream is
/// serialised through one gate, so on-wire order is: a segment's partial(s)
/// only while it is open, then its final — and the <c>done</c> marker after
/// everything. The segmenter, VAD model and decoders are touched ONLY by the
/// single <see cref="Push"/> caller. The final worker and the partial pump
/// decode samples they already own; neither reads the segmenter or any shared
/// decoder state.
///
/// `partials=false` runs segmentation only (used when live captions are off).
/// </summary>
public sealed class DictationSession : IAsyncDisposable
{
    private readonly ISpeechEngine _engine;
    private readonly string _requestId;
    private readonly Func<SpeechFrame, CancellationToken, Task> _send;
    private readonly DictationOptions _o;
    private readonly DictationSegmenter _segmenter;
    private readonly ISpeechDetector _detector;
    private readonly IStreamingDecoder? _decoder;
    /// <summary>
    /// Push and FinishAsync on the single producer are the only writers, and FinalLoopAsync is the
    /// only reader.
    /// </summary>
    private readonly Channel<SegmentEvent> _finals =
        Channel.CreateUnbounded<SegmentEvent>(new UnboundedChannelOptions
        { SingleReader = true, SingleWriter = true });
    private readonly CancellationTokenSource _cts = new();     // stream lifetime
    private readonly CancellationTokenSource _pumpCts;         // stops partials at finish
    private readonly Task _finalWorker, _pump;
    private readonly SemaphoreSlim _textGate = new(1, 1);      // 1 frame write per stream
    private readonly Lock _segLock = new();                    // segmenter state + partial dictionary
    private readonly Dictionary<int, string> _lastPartial = [];
    private readonly float[] _carry = new float[512];
    private int _carryCount;
    private int _current = -1;                                 // guarded by _segLock
    private int _pendingFinals;                                // queued + in-flight final decodes
    private volatile bool _discard;
    private bool _finished;

    public DictationSession(
        ISpeechEngine engine,
        string requestId,
        bool partials,
        Func<SpeechFrame, CancellationToken, Task> send,
        DictationOptions? options = null)
    {
        _engine = engine;
        _requestId = requestId;
        _send = send;
        _o = options ?? new DictationOptions();
        _segmenter = new DictationSegmenter(_o.Segmenter);
        _detector = engine.CreateSpeechDetector();
        // Pause the partial pump FIRST at finish: a decode call cannot be
        // aborted, but the pump re-checks cancellation between partials while
        // finals only start once it has drained.
        _pumpCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        if (partials)
        {
            // When the engine offers no streaming decoder, partials fall back to re-running an
            // offline decode.
            if ((_decoder = engine.CreateStreamingDecoder()) != null)
            {
                PartialEngine = "streaming";
            }
            else
            {
                PartialEngine = "whisper";
                _decoder = new OfflineRedecodeDecoder(engine);
            }
        }
        else
        {
            PartialEngine = "none";
        }
        _finalWorker = Task.Run(FinalLoopAsync);
        // With partials off there is no decoder, so no pump runs and only finals are sent.
        _pump = _decoder == null ? Task.CompletedTask : Task.Run(PartialLoopAsync);
    }

    public string PartialEngine { get; }
    public long Samples { get; private set; }
    public bool LimitReached { get; private set; }
    public int PartialsSent { get; private set; }
    public int FinalsSent { get; private set; }
    public double PartialDecodeMsAvg { get; private set; }

    /// <summary>
    /// Feed raw 16 kHz mono. Only ONE caller may feed a session (the service
    /// serialises per-request frames). MUST return promptly: segmentation and
    /// VAD are live (no decode happens here — finals and partials run on
    /// worker tasks), and the caller must never await this.
    /// </summary>
    public void Push(ReadOnlySpan<float> samples)
    {
        if (_finished || LimitReached)
        {
            return;
        }
        if (Samples + samples.Length >= _o.MaxSamples)
        {
            // The cap is inclusive of the last sample. With MaxSamples 1000, Samples 900 and a
            // push of 200, only 100 samples are kept. A push that lands exactly on 1000 also sets
            // LimitReached, so every later Push returns at once.
            samples = samples[..(int)Math.Max(0, _o.MaxSamples - Samples)];
            LimitReached = true;
        }
        Samples += samples.Length;
        while (!samples.IsEmpty)
        {
            // Takes whatever still fits in the 512-sample carry. A short push just accumulates
            // until a full window is ready.
            var take = Math.Min(samples.Length, _carry.Length - _carryCount);
            samples[..take].CopyTo(_carry.AsSpan(_carryCount));
            _carryCount += take;
            samples = samples[take..];
            if (_carryCount == _carry.Length)
            {
                // _carry is refilled straight away, so the detector, segmenter and decoder each
                // get their own copy. They may hold on to the window after this call returns.
                Window((float[])_carry.Clone());
                _carryCount = 0;
            }
        }
    }

    private void Window(float[] window)
    {
        var speech = _detector.Accept(window);             // raw → VAD carries its own history
        var events = _segmenter.Push(window, speech);      // pre-roll included
        if (events.Count == 0)
        {
            if (_segmenter.IsOpen)
            {
                // Windows are only fed to the decoder while a segment is open. The Open event
                // seeds it separately with the pre-roll.
                _decoder?.Accept(window);                  // feed open segment (lock-free)
            }
            return;
        }
        foreach (var ev in events)
        {
            Apply(ev);
        }
    }

    private void Apply(SegmentEvent ev)
    {
        if (ev.Kind == SegmentEventKind.Open)
        {
            _decoder?.Reset();
            // Reset comes before the pre-roll, so text from the previous segment cannot carry into
            // this one.
            _decoder?.Accept(ev.Samples);                  // pre-roll seeds the decoder
            using (_segLock.EnterScope())
            {
                _current = ev.Index;
            }
        }
        else
        {
            using (_segLock.EnterScope())
            {
                _current = -1;                             // pump stops partials for this segment…
            }
            // The count goes up before the event reaches the channel. That way the pump sees a
            // pending final at least as soon as the worker can start it.
            Interlocked.Increment(ref _pendingFinals);     // …before its final is queued
            _finals.Writer.TryWrite(ev);
        }
    }

    /// <summary>
    /// Ends the stream: flush the last segment, drain (or discard) final
    /// decodes, stop partials, return the done marker. Assumes the producer
    /// has stopped pushing — the service loop calls this inline.
    /// </summary>
    public async Task<StreamDoneFrame> FinishAsync(bool discard)
    {
        // A second call skips the flush and only awaits the tasks again. The reason still follows
        // the discard passed to that call.
        if (!_finished)
        {
            _finished = true;
            // The pump is stopped before the flush below queues the last final. Otherwise a
            // partial for that segment could still be sent after its final.
            await _pumpCts.CancelAsync().ConfigureAwait(false);
            if (discard)
            {
                _discard = true;                           // worker drains unprocessed
            }
            else
            {
                if (_carryCount > 0)
                {
                    // The buffer is fresh, so the tail past _carryCount is zeros and the window
                    // length stays 512.
                    var rest = new float[512];
                    Array.Copy(_carry, rest, _carryCount);
                    _carryCount = 0;
                    Window(rest);                          // partial frame zero-padded
                }
                var flush = _segmenter.Flush();
                if (flush != null)
                {
                    Apply(flush);                          // late utterance becomes the last final
                }
            }
            _finals.Writer.TryComplete();
        }
        // The pump is awaited first. The worker only finishes once the channel is completed and
        // drained.
        await AwaitQuietly(_pump).ConfigureAwait(false);
        await AwaitQuietly(_finalWorker).ConfigureAwait(false);
        var reason = discard ? "discarded" : LimitReached ? "limit" : "ended";
        // Elapsed milliseconds at 16 kHz. For example, 48000 samples gives 3000 ms.
        return new StreamDoneFrame(_requestId, reason, _segmenter.ClosedCount, Samples * 1000 / SpeechProtocol.SampleRate);
    }

    // ---- worker & pump --------------------------------------------------

    private async Task FinalLoopAsync()
    {
        var ct = _cts.Token;
        await foreach (var seg in _finals.Reader.ReadAllAsync(ct).ConfigureAwait(false))
        {
            if (_discard)
            {
                // A skipped final still lowers the count, which keeps the pump's pending check
                // from stalling.
                Interlocked.Decrement(ref _pendingFinals);   // discard: no further decode work
                continue;
            }
            var approximate = false;
            string text;
            try
            {
                // Engine work runs on the thread pool; this loop only sends.
                text = await Task.Run(() => _engine.Transcribe(seg.Samples).Text, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
            {
                // Final decode failed: fall back to the last partial.
                // Reading a caption beats hearing a stall or an "unavailable".
                // The fallback text is a decoder partial of the same audio and
                // the frame is marked approximate.
                using (_segLock.EnterScope())
                {
                    // With no partial recorded for this segment, the approximate final carries an
                    // empty string.
                    text = _lastPartial.GetValueOrDefault(seg.Index, string.Empty);
                }
                approximate = true;
            }
            await _textGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Discard is checked again after taking the gate. FinishAsync(true) or
                // DisposeAsync may have set it while this decode or the wait was running, and then
                // the frame is dropped.
                if (!_discard)
                {
                    await _send(new SegmentFinalFrame(
                        _requestId, seg.Index, text,
                        seg.StartSample * 1000 / SpeechProtocol.SampleRate,
                        seg.EndSample * 1000 / SpeechProtocol.SampleRate,
                        approximate), ct).ConfigureAwait(false);
                    FinalsSent++;
                }
            }
            finally
            {
                _textGate.Release();
                Interlocked.Decrement(ref _pendingFinals);
            }
            using (_segLock.EnterScope())
            {
                // The entry is dropped once the final is sent or skipped, so the dictionary only
                // holds open or pending segments.
                _lastPartial.Remove(seg.Index);
            }
        }
    }

    private async Task PartialLoopAsync()
    {
        var ct = _pumpCts.Token;
        var redecode = PartialEngine == "whisper";
        // The redecode fallback re-runs a whole offline decode per partial, so
        // it keeps its own floor interval.
        var floor = redecode ? _o.RedecodeInterval : _o.StreamingInterval;
        // Redecode pays 1.5× the decode time, streaming 4× (it decodes
        // incrementally, so its reported per-call time is its whole cost).
        var stretch = redecode ? 1.5 : 4.0;
        var maxInterval = _o.MaxInterval;
        var interval = floor;
        var decodes = 0;
        var totalMs = 0d;
        while (!ct.IsCancellationRequested)
        {
            // On cancellation this throws OperationCanceledException and ends the loop.
            // AwaitQuietly absorbs it.
            await Task.Delay(interval, ct).ConfigureAwait(false);
            // Priority rules: finals come first. Streaming partials
            // tolerate one pending final (the producer may have just queued
            // it); redecode partials compete with finals for the same engine,
            // so they run only when no final is queued or decoding.
            if (Volatile.Read(ref _pendingFinals) > (redecode ? 0 : 1))
            {
                continue;
            }
            int seg;
            using (_segLock.EnterScope())
            {
                seg = _current;
            }
            if (seg < 0)
            {
                continue;
            }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            string text;
            try
            {
                text = await Task.Run(_decoder!.Decode, ct).ConfigureAwait(false);
            }
            catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException)
            {
                // A failed partial does not change the interval, so the next try comes after the
                // previous interval.
                continue; // a partial decode failure is intended loss (slipped cadence, not corruption)
            }
            var ms = sw.Elapsed.TotalMilliseconds;
            decodes++;
            totalMs += ms;
            // The average covers successful decodes only. Failures and skipped ticks are not
            // counted.
            PartialDecodeMsAvg = totalMs / decodes;
            var adaptive = TimeSpan.FromMilliseconds(ms * stretch);
            // The next interval is the decode time times the stretch, clamped between floor and
            // maxInterval. For example, a 50 ms streaming decode gives 200 ms, unless that falls
            // outside the floor or maxInterval.
            interval = adaptive < floor ? floor : adaptive > maxInterval ? maxInterval : adaptive;
            await _textGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                using (_segLock.EnterScope())
                {
                    // The segment is re-checked under the lock after the decode, because Apply may
                    // have closed it meanwhile. The continue still passes through the finally, so
                    // the gate is always released.
                    if (seg != _current || text.Length == 0 || _lastPartial.GetValueOrDefault(seg) == text)
                    {
                        continue; // segment closed, or unchanged: no wire traffic
                    }
                    _lastPartial[seg] = text;
                }
                await _send(new PartialFrame(_requestId, seg, text), ct).ConfigureAwait(false);
                PartialsSent++;
            }
            finally
            {
                _textGate.Release();
            }
        }
    }

    private static async Task AwaitQuietly(Task t)
    {
        try
        {
            await t.ConfigureAwait(false);
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or ObjectDisposedException)
        {
            // cancellation and teardown are expected here
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Setting discard before completing the channel makes the worker skip anything still
        // queued instead of decoding it.
        _discard = true;
        _finals.Writer.TryComplete();
        // Cancelling _cts also cancels the linked _pumpCts. Any decode already in progress is
        // abandoned.
        await _cts.CancelAsync().ConfigureAwait(false);
        await AwaitQuietly(_pump).ConfigureAwait(false);
        await AwaitQuietly(_finalWorker).ConfigureAwait(false);
        _decoder?.Dispose();
        _detector.Dispose();
        _pumpCts.Dispose();
        _cts.Dispose();
        _textGate.Dispose();
    }
}
