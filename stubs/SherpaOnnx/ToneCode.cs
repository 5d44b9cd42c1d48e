// Stand-in for the neural models behind sherpa-onnx: speech is a tone per character, so the stand-in
// recognisers, keyword spotter and TTS compute from their input and round-trip each other.
using System.Text;

namespace SherpaOnnx;

/// <summary>
/// Character k of <see cref="Alphabet"/> is a 30 ms sine of 400 + 50·k Hz followed by 10 ms of silence
/// (both divided by the speed). ".!?" are 800 ms of silence, ",;:" 200 ms; other characters are dropped.
/// </summary>
public static class ToneCode
{
    public const string Alphabet = " abcdefghijklmnopqrstuvwxyz0123456789'";
    public const int DecodeRate = 16000;

    public static float Frequency(int index) => 400f + 50f * index;

    public static float[] Encode(string text, float speed, int sampleRate)
    {
        var samples = new List<float>();
        int tone = (int)(0.030 * sampleRate / speed), gap = (int)(0.010 * sampleRate / speed), ramp = sampleRate / 500;
        foreach (char raw in text.ToLowerInvariant())
        {
            char c = char.IsWhiteSpace(raw) ? ' ' : raw;
            int k = Alphabet.IndexOf(c);
            if (k >= 0)
            {
                double w = 2 * Math.PI * Frequency(k) / sampleRate;
                for (int i = 0; i < tone; i++)
                {
                    double edge = Math.Min(1.0, Math.Min(i, tone - 1 - i) / (double)ramp);
                    samples.Add((float)(0.3 * edge * Math.Sin(w * i)));
                }
                samples.AddRange(new float[gap]);
            }
            else if (c is '.' or '!' or '?')
            {
                samples.AddRange(new float[sampleRate * 8 / 10]);
            }
            else if (c is ',' or ';' or ':')
            {
                samples.AddRange(new float[sampleRate / 5]);
            }
        }
        return [.. samples];
    }

    internal static float[] To16k(int sampleRate, float[] samples)
    {
        if (sampleRate == DecodeRate || samples.Length == 0) return samples;
        var output = new float[(int)((long)samples.Length * DecodeRate / sampleRate)];
        for (int i = 0; i < output.Length; i++)
        {
            double pos = (double)i * sampleRate / DecodeRate;
            int j = (int)pos;
            float next = j + 1 < samples.Length ? samples[j + 1] : samples[j];
            output[i] = (float)(samples[j] + (next - samples[j]) * (pos - j));
        }
        return output;
    }

    internal static string Tidy(StringBuilder text) =>
        string.Join(' ', text.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
}

/// <summary>Incremental tone decoder at 16 kHz: a run of loud samples ended by enough quiet ones is one character.</summary>
internal sealed class ToneReader
{
    private const float Loud = 0.02f;
    private const int QuietToEnd = 80, MinRun = 80;
    private readonly List<float> _run = [];
    private readonly Queue<char> _pending = new();
    private int _quiet;

    public int Pending => _pending.Count;
    public char Next() => _pending.Dequeue();

    public void Accept(ReadOnlySpan<float> samples)
    {
        foreach (float x in samples)
        {
            if (Math.Abs(x) > Loud)
            {
                _run.Add(x);
                _quiet = 0;
            }
            else if (_run.Count > 0)
            {
                _run.Add(x);
                if (++_quiet >= QuietToEnd) EndRun();
            }
        }
    }

    public void Finish()
    {
        if (_run.Count > 0) EndRun();
    }

    private void EndRun()
    {
        int length = _run.Count - _quiet;
        if (length >= MinRun) _pending.Enqueue(Classify(_run, length));
        _run.Clear();
        _quiet = 0;
    }

    private static char Classify(List<float> run, int length)
    {
        int from = length / 10, to = length - length / 10;
        int best = 0;
        double bestPower = -1;
        for (int k = 0; k < ToneCode.Alphabet.Length; k++)
        {
            // Goertzel power of one candidate frequency over the middle of the run.
            double coeff = 2 * Math.Cos(2 * Math.PI * ToneCode.Frequency(k) / ToneCode.DecodeRate), s1 = 0, s2 = 0;
            for (int i = from; i < to; i++)
            {
                double s0 = run[i] + coeff * s1 - s2;
                s2 = s1;
                s1 = s0;
            }
            double power = s1 * s1 + s2 * s2 - coeff * s1 * s2;
            if (power > bestPower)
            {
                bestPower = power;
                best = k;
            }
        }
        return ToneCode.Alphabet[best];
    }
}
