/*
 * Turns spoken phrases into SentencePiece token lines for sherpa keyword spotting. The constructor
 * reads tokens.txt and walks the model's protobuf bytes by hand, keeping each normal piece found
 * in both files with its score. Encode splits a phrase on spaces and segments each word by dynamic
 * programming over those scores, rejecting the whole phrase if any word fails. Line then formats
 * the result with boost and threshold.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Magic;

/// <summary>The bundled sherpa model's vocabulary, used to write a phrase as the pieces the model reads, so it can be given to sherpa as a keyword line. A word that cannot be built from known pieces makes the phrase unusable.</summary>
internal sealed class KeywordEncoder
{
    /// <summary>SentencePiece's own word-start character: a word's first piece carries it, its tail pieces do not.</summary>
    private const char WordStart = '▁';

    /// <summary>
    /// Maps piece text to its model score; segmentation maximizes the sum of these scores.
    /// </summary>
    private readonly Dictionary<string, double> scores = new();
    /// <summary>
    /// Length of the longest kept piece, which bounds how far back the segmentation looks.
    /// </summary>
    private readonly int longest;

    /// <summary>Reads tokens.txt (the legal pieces) and the SentencePiece model file, and keeps the normal pieces found in both, with their scores.</summary>
    public KeywordEncoder(string tokensPath, string modelPath)
    {
        HashSet<string> tokens = new();
        foreach (string line in File.ReadAllLines(tokensPath, System.Text.Encoding.UTF8))
        {
            // Splits at the last space so only the trailing id is dropped; a line without a space,
            // or starting with one, is skipped.
            int space = line.LastIndexOf(' ');           // "<piece> <id>"
            if (space > 0)
                tokens.Add(line.Substring(0, space));
        }
        foreach ((string Text, float Score, bool Learned) piece in ReadPieces(File.ReadAllBytes(modelPath)))
        {
            // Drops non-normal piece types and any piece that tokens.txt does not list.
            if (!piece.Learned || !tokens.Contains(piece.Text))
                continue;

            scores[piece.Text] = piece.Score;
            longest = Math.Max(longest, piece.Text.Length);
        }
        // An empty vocabulary would make every phrase fail, so construction throws instead.
        if (this.scores.Count == 0)
            throw new InvalidDataException($"no usable pieces in {modelPath}");
    }

    /// <summary>The spaced pieces the model reads for this phrase, or null when it cannot.</summary>
    public string Encode(string phrase)
    {
        // Repeated spaces make no empty words; an empty phrase yields no pieces and so null.
        List<string> pieces = phrase.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(EncodeWord).ToList();
        return pieces.Count > 0 && !pieces.Contains(null) ? string.Join(" ", pieces) : null;
    }

    /// <summary>Best-scoring segmentation under the pieces' own scores, by forward dynamic programming; ties break to the longer last piece.</summary>
    private string EncodeWord(string word)
    {
        // The word is upper-cased and given the word-start mark, so only upper-case pieces can
        // match.
        string full = WordStart + word.ToUpperInvariant();
        int length = full.Length;
        double[] best = new double[length + 1];
        int[] from = new int[length + 1];
        // best[0] = 0 is the empty prefix; every other prefix starts unreachable.
        for (int i = 1; i <= length; i++)
            best[i] = double.NegativeInfinity;
        // Starts run from the smallest upward and only a strictly better score replaces one, so an
        // equal score keeps the earlier start, the longer last piece.
        for (int end = 1; end <= length; end++)
            for (int start = Math.Max(0, end - longest); start < end; start++)
                if (!double.IsNegativeInfinity(best[start]) && scores.TryGetValue(full.Substring(start, end - start), out double score) && best[start] + score > best[end])
                {
                    best[end] = best[start] + score;
                    from[end] = start;
                }
        // No chain of known pieces covers the whole word.
        if (double.IsNegativeInfinity(best[length]))
            return null;

        List<string> pieces = new();
        // Walks from the end back through from to recover the pieces in reverse.
        for (int end = length; end > 0; end = from[end])
            pieces.Add(full.Substring(from[end], end - from[end]));
        pieces.Reverse();
        return string.Join(" ", pieces);
    }

    /// <summary>One word's sherpa keywords line: its tokens, boost and threshold, then the word with spaces written as underscores.</summary>
    public static string Line(string tokens, string word, float boost, float threshold)
        => string.Format(CultureInfo.InvariantCulture, "{0} :{1:0.###} #{2:0.###} @{3}", tokens, boost, threshold, word.Replace(' ', '_'));

    /// <summary>Every stored piece of a SentencePiece model file: its text, its score, and whether it is a NORMAL piece (type 1).</summary>
    private static IEnumerable<(string Text, float Score, bool Learned)> ReadPieces(byte[] data)
    {
        // Walks the top-level message lazily; each piece is parsed only as the constructor's loop
        // asks for it.
        int pos = 0;
        while (pos < data.Length)
        {
            ulong tag = Varint(data, ref pos);
            int field = (int)(tag >> 3), wire = (int)(tag & 7);
            if (wire != 2)
            {
                Skip(data, ref pos, wire);
                continue;
            }
            // Jumps to end afterward, whatever ReadPiece read inside.
            int size = (int)Varint(data, ref pos), end = pos + size;
            if (field == 1)                              // ModelProto.pieces
                yield return ReadPiece(data, pos, end);
            pos = end;
        }
    }

    /// <summary>One SentencePiece message: piece=1 (string), score=2 (float), type=3 (enum; omitted = NORMAL).</summary>
    private static (string Text, float Score, bool Learned) ReadPiece(byte[] data, int pos, int end)
    {
        string text = "";
        float score = 0f;
        int type = 1;                                     // SentencePiece's own default (NORMAL), for messages that omit it
        while (pos < end)
        {
            ulong tag = Varint(data, ref pos);
            int field = (int)(tag >> 3), wire = (int)(tag & 7);
            if (field == 1 && wire == 2)
            {
                int size = (int)Varint(data, ref pos);
                text = Encoding.UTF8.GetString(data, pos, size);
                pos += size;
            }
            else if (field == 2 && wire == 5)
            {
                // The fixed32 float is read in place with BitConverter, then skipped.
                score = BitConverter.ToSingle(data, pos);
                pos += 4;
            }
            else if (field == 3 && wire == 0)
                type = (int)Varint(data, ref pos);
            else
                Skip(data, ref pos, wire);
        }
        // Learned is true only for type 1.
        return (text, score, type == 1);
    }

    /// <summary>
    /// Reads seven bits per byte, lowest first, while the high bit is set: 0xAC 0x02 gives 44 + 2 ×
    /// 128 = 300.
    /// </summary>
    private static ulong Varint(byte[] data, ref int pos)
    {
        ulong value = 0;
        for (int shift = 0; ; shift += 7)
        {
            byte b = data[pos++];
            value |= (ulong)(b & 0x7F) << shift;
            if ((b & 0x80) == 0)
                break;
        }
        return value;
    }

    private static void Skip(byte[] data, ref int pos, int wire)
    {
        // Skips a varint, 8 bytes, a length-prefixed run, or 4 bytes for wire types 0, 1, 2 and 5;
        // any other type throws.
        switch (wire)
        {
            case 0: Varint(data, ref pos); break;
            case 1: pos += 8; break;
            case 2: pos += (int)Varint(data, ref pos); break;
            case 5: pos += 4; break;
            default: throw new InvalidDataException($"bad protobuf wire type {wire}");
        }
    }
}
