using System.Text.Json;

namespace Privenex.Speech;

/// <summary>
/// Structured log writer. Writes JSONL events to the TextWriter it is
/// given; with a null writer every event is discarded.
///
/// Threading: a per-instance lock guards every write so concurrent
/// callers produce no torn lines.
/// </summary>
public sealed class SpeechLog {
    public static SpeechLog Null { get; } = new SpeechLog(null);

    private readonly System.IO.TextWriter? _writer;
    private readonly System.Threading.Lock _lock = new System.Threading.Lock();

    public SpeechLog(System.IO.TextWriter? writer) {
        _writer = writer;
    }

    /// <summary>
    /// Emit one event. <paramref name="fields"/> is a flat key/value list
    /// (e.g. <c>Info("listening", ("token", t))</c>).
    /// </summary>
    public void Info(string evt, params (string Key, object Value)[] fields) => Write("info", evt, fields);
    public void Warn(string evt, params (string Key, object Value)[] fields) => Write("warn", evt, fields);
    public void Error(string evt, params (string Key, object Value)[] fields) => Write("error", evt, fields);

    private void Write(string level, string evt, (string Key, object Value)[] fields) {
        // A null writer drops events before any timestamp or serialization work is done.
        if (_writer == null) return;
        var obj = new System.Collections.Generic.Dictionary<string, object>(fields.Length + 3);
        obj["ts"] = System.DateTimeOffset.UtcNow.ToString("O");
        obj["level"] = level;
        obj["event"] = evt;
        // Fields are copied after the fixed keys, so a field named ts, level or event overwrites
        // that key; a repeated key keeps its last value.
        foreach (var (k, v) in fields) obj[k] = v;

        // Serializing happens outside the lock, so only the write and flush are serialized between
        // callers.
        string line = JsonSerializer.Serialize(obj);
        lock (_lock) {
            _writer.WriteLine(line);
            // Flushing after every line puts each event in the underlying writer as soon as it is
            // logged, at the cost of one flush per event.
            _writer.Flush();
        }
    }
}
