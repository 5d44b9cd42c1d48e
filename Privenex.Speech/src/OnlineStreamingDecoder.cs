using SherpaOnnx;

namespace Privenex.Speech;

/// <summary>
/// Streaming decoder backed by sherpa-onnx's native online streaming recognizer.
/// Feeds audio incrementally and returns the result for as much audio as has
/// arrived so far.
///
/// Reset() disposes the current OnlineStream and creates a fresh one, so the
/// next utterance starts from an empty stream.
///
/// Thread-safety: every member is serialized by an internal lock; calls after
/// Dispose() are no-ops.
/// </summary>
internal sealed class OnlineStreamingDecoder : IStreamingDecoder {
    private readonly OnlineRecognizer _recognizer;
    private OnlineStream _stream;
    private bool _disposed;
    private readonly Lock _lock = new Lock();

    public OnlineStreamingDecoder(OnlineRecognizer recognizer) {
        _recognizer = recognizer;
        _stream = recognizer.CreateStream();
    }

    public void Accept(float[] samples16k) {
        lock (_lock) {
            if (_disposed) return;
            // The rate is fixed at 16000, so callers must resample first; other rates are not
            // converted here.
            _stream.AcceptWaveform(SpeechProtocol.SampleRate, samples16k);
        }
    }

    public string Decode() {
        lock (_lock) {
            if (_disposed) return string.Empty;
            // Decode only while the recognizer reports enough buffered frames; a single call may
            // leave frames pending, so one pass would lag behind the audio.
            while (_recognizer.IsReady(_stream))
                _recognizer.Decode(_stream);
            return _recognizer.GetResult(_stream).Text.Trim().ToLowerInvariant();
        }
    }

    public void Reset() {
        lock (_lock) {
            if (_disposed) return;
            _stream.Dispose();
            // The old stream is disposed first, so audio accepted before Reset never reaches the
            // next result.
            _stream = _recognizer.CreateStream();
        }
    }

    public void Dispose() {
        lock (_lock) {
            if (_disposed) return;
            // The flag is set before disposing so every later call returns early instead of
            // touching the disposed stream.
            _disposed = true;
            _stream.Dispose();
        }
    }
}
