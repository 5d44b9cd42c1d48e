// Stand-in for sherpa-onnx's KeywordSpotter: decodes the ToneCode tones and reports a keyword line's
// @word when the text decoded since the last Reset ends with it.
namespace SherpaOnnx;

public class KeywordResult(string keyword)
{
    public string Keyword { get; } = keyword;
}

public class KeywordSpotter : IDisposable
{
    private readonly string _keywords;

    public KeywordSpotter(KeywordSpotterConfig config)
    {
        var m = config.ModelConfig;
        ModelFiles.Require(m.Transducer.Encoder, m.Transducer.Decoder, m.Transducer.Joiner, m.Tokens);
        _keywords = config.KeywordsBuf is { Length: > 0 } buf
            ? buf[..Math.Min(buf.Length, config.KeywordsBufSize > 0 ? config.KeywordsBufSize : buf.Length)]
            : File.ReadAllText(config.KeywordsFile);
    }

    public OnlineStream CreateStream() => CreateStream(_keywords);

    /// <summary>One keyword per line, <c>tokens :boost #threshold @word</c>; the word after @ is what is listened for.</summary>
    public OnlineStream CreateStream(string keywords) => new(keywords
        .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(line => line.IndexOf('@') is var at and >= 0 ? line[(at + 1)..].Trim() : "")
        .Where(word => word.Length > 0)
        .ToArray());

    public bool IsReady(OnlineStream stream) => stream.Reader.Pending > 0;

    public void Decode(OnlineStream stream)
    {
        stream.Text.Append(stream.Reader.Next());
        var text = stream.Text.ToString();
        stream.Keyword = stream.Keywords.FirstOrDefault(word =>
        {
            var spoken = word.Replace('_', ' ').ToLowerInvariant();
            return text.EndsWith(spoken, StringComparison.Ordinal)
                   && (text.Length == spoken.Length || text[^(spoken.Length + 1)] == ' ');
        }) ?? "";
    }

    public KeywordResult GetResult(OnlineStream stream) => new(stream.Keyword);

    public void Reset(OnlineStream stream)
    {
        stream.Reader = new ToneReader();
        stream.Text.Clear();
        stream.Keyword = "";
    }

    public void Dispose() { }
}
