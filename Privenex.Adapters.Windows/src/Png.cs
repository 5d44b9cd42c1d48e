/*
 * Builds a PNG from raw RGBA bytes: Encode lays out rows, compresses them with zlib, then writes
 * the signature and the IHDR, IDAT and IEND chunks through Chunk, which frames each with its
 * length and a CRC from Crc.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace Privenex.Adapters.Windows;

/// <summary>Encodes 8-bit RGBA pixels as a PNG (one IDAT, no filtering).</summary>
public static class Png
{
    public static byte[] Encode(int width, int height, byte[] rgba)
    {
        // Each row gets a leading filter byte left at 0: width 2 and height 3 give 9-byte rows, 27
        // bytes in all, and rgba must hold width*height*4 bytes.
        var raw = new byte[(width * 4 + 1) * height];
        for (var y = 0; y < height; y++)
            Buffer.BlockCopy(rgba, y * width * 4, raw, y * (width * 4 + 1) + 1, width * 4);
        using var deflated = new MemoryStream();
        // Disposing the zlib stream here flushes its last block before deflated is read.
        using (var z = new ZLibStream(deflated, CompressionLevel.Fastest, leaveOpen: true)) z.Write(raw);

        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8;  // bit depth
        header[9] = 6;  // RGBA
        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        Chunk(png, "IHDR"u8, header);
        Chunk(png, "IDAT"u8, deflated.ToArray());
        Chunk(png, "IEND"u8, []);
        return png.ToArray();
    }

    private static void Chunk(Stream s, ReadOnlySpan<byte> type, byte[] data)
    {
        Span<byte> four = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(four, data.Length);
        s.Write(four);
        s.Write(type);
        s.Write(data);
        // The CRC covers type and data but not length, starting from all ones and inverted at the
        // end.
        BinaryPrimitives.WriteUInt32BigEndian(four, ~Crc(Crc(0xFFFFFFFFu, type), data));
        s.Write(four);
    }

    /// <summary>CRC-32 (the PNG/zlib polynomial), continued from <paramref name="crc"/>.</summary>
    private static uint Crc(uint crc, ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return crc;
    }
}
