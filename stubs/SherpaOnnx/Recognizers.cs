// Stand-in for sherpa-onnx's OnlineRecognizer, OfflineRecognizer and their streams: they decode the
// ToneCode tones back into text.
using System.Text;

namespace SherpaOnnx;

public class OnlineStream : IDisposable
{
    internal ToneReader Reader = new();
    internal readonly StringBuilder Text = new();
    internal readonly string[] Keywords;
    internal string Keyword = "";

    internal OnlineStream(string[] keywords) => Keywords = keywords;

    public void AcceptWaveform(int sampleRate, float[] samples) => Reader.Accept(ToneCode.To16k(sampleRate, samples));

    /// <summary>
    /// Dispose does nothing in this stub, while the sherpa-onnx stream frees its native handle.
    /// </summary>
    public void Dispose() { }
}

public class OnlineRecognizerResult(string text)
{
    public string Text { get; } = text;
}

public class OnlineRecognizer : IDisposable
{
    public OnlineRecognizer(OnlineRecognizerConfig config)
    {
        var m = config.ModelConfig;
        ModelFiles.Require(m.Transducer.Encoder, m.Transducer.Decoder, m.Transducer.Joiner, m.Tokens);
    }

    public OnlineStream CreateStream() => new([]);

    public bool IsReady(OnlineStream stream) => stream.Reader.Pending > 0;

    public void Decode(OnlineStream stream) => stream.Text.Append(stream.Reader.Next());

    public OnlineRecognizerResult GetResult(OnlineStream stream) => new(ToneCode.Tidy(stream.Text));

    public void Dispose() { }
}

public class OfflineStream : IDisposable
{
    internal readonly ToneReader Reader = new();

    public OfflineRecognizerResult Result { get; internal set; } = new("");

    public void AcceptWaveform(int sampleRate, float[] samples) => Reader.Accept(ToneCode.To16k(sampleRate, samples));

    public void Dispose() { }
}

public class OfflineRecognizerResult(string text)
{
    public string Text { get; } = text;
}

public class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config)
    {
        var m = config.ModelConfig;
        ModelFiles.Require(m.Transducer.Encoder, m.Transducer.Decoder, m.Transducer.Joiner, m.Tokens);
    }

    public OfflineStream CreateStream() => new();

    public void Decode(OfflineStream stream)
    {
        stream.Reader.Finish();
        var text = new StringBuilder();
        while (stream.Reader.Pending > 0) text.Append(stream.Reader.Next());
        stream.Result = new OfflineRecognizerResult(ToneCode.Tidy(text));
    }

    public void Dispose() { }
}
