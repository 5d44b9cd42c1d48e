/*
 * Converts mono audio between float samples and little-endian PCM16, resamples it by linear
 * interpolation, and wraps PCM16 data in a 44-byte WAV header. ToWav goes through FloatToPcm16, so
 * the same clamping and rounding apply to WAV output.
 */
using System.Buffers.Binary;

namespace Privenex.Speech;

/// <summary>Sample conversions: float samples in [-1, 1], PCM16 little-endian mono.</summary>
public static class Audio
{
    /// <summary>Linear interpolation; the output holds samples.Length × toRate / fromRate samples.</summary>
    public static float[] Resample(float[] samples, int fromRate, int toRate)
    {
        // The input array itself is returned here, not a copy.
        if (fromRate == toRate || samples.Length == 0)
        {
            return samples;
        }

        // The product is computed in long so a long clip times a high rate cannot overflow int,
        // and the result is truncated. For example, 48000 samples from 48 kHz to 16 kHz gives
        // 16000.
        var output = new float[(int)((long)samples.Length * toRate / fromRate)];
        for (int i = 0; i < output.Length; i++)
        {
            // Each output index maps back to a fractional input position. When upsampling 16 kHz
            // to 48 kHz, i = 1 gives pos ≈ 0.333, which blends a third of the way from sample 0 to
            // sample 1.
            double pos = (double)i * fromRate / toRate;
            int j = (int)pos;
            // The last input sample has no successor, so it is held instead of read past the end.
            float next = j + 1 < samples.Length ? samples[j + 1] : samples[j];
            output[i] = (float)(samples[j] + (next - samples[j]) * (pos - j));
        }
        return output;
    }

    public static float[] Pcm16ToFloat(byte[] pcm)
    {
        // An odd trailing byte is ignored.
        var samples = new float[pcm.Length / 2];
        for (int i = 0; i < samples.Length; i++)
        {
            // Dividing by 32768 maps -32768 to exactly -1.0 and 32767 to just under 1.0.
            samples[i] = BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(i * 2)) / 32768f;
        }
        return samples;
    }

    public static byte[] FloatToPcm16(float[] samples)
    {
        var pcm = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            // The clamp is needed because 1.0 × 32768 = 32768 does not fit in a short, so it is
            // stored as 32767.
            BinaryPrimitives.WriteInt16LittleEndian(pcm.AsSpan(i * 2),
                (short)Math.Clamp(Math.Round(samples[i] * 32768f), short.MinValue, short.MaxValue));
        }
        return pcm;
    }

    /// <summary>A RIFF WAV file: mono, 16-bit PCM.</summary>
    public static byte[] ToWav(float[] samples, int sampleRate)
    {
        byte[] pcm = FloatToPcm16(samples);
        var wav = new byte[44 + pcm.Length];
        var span = wav.AsSpan();
        "RIFF"u8.CopyTo(span);
        // The RIFF size excludes the first 8 bytes: the 36 remaining header bytes plus the data.
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], 36 + pcm.Length);
        "WAVEfmt "u8.CopyTo(span[8..]);
        // These fmt fields give a chunk size of 16, PCM format 1, one channel, the rate, a byte
        // rate of rate × 2, a block align of 2 and 16 bits.
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16);
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], 1);
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], sampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], sampleRate * 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], 2);
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16);
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], pcm.Length);
        pcm.CopyTo(span[44..]);
        return wav;
    }
}
