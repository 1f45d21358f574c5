// A plain stand-in for the xhwp engine: small PNG and GIF89a writers for its own pictures.
using System.IO.Compression;
using System.Text;

namespace XHwpStub;

static class Images
{
    static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    static void Chunk(BinaryWriter w, string type, byte[] data)
    {
        var t = Encoding.ASCII.GetBytes(type);
        w.Write(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness((uint)data.Length));
        w.Write(t); w.Write(data);
        uint c = 0xFFFFFFFF;
        foreach (var b in t.Concat(data)) c = Crc[(c ^ b) & 0xFF] ^ (c >> 8);
        w.Write(System.Buffers.Binary.BinaryPrimitives.ReverseEndianness(c ^ 0xFFFFFFFF));
    }

    /// <summary>An 8-bit RGBA PNG of the pixels (row-major, 4 bytes a pixel).</summary>
    public static byte[] Png(int width, int height, byte[] rgba)
    {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            for (int y = 0; y < height; y++) { z.WriteByte(0); z.Write(rgba, y * width * 4, width * 4); }
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        w.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
        var ihdr = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
        ihdr[8] = 8; ihdr[9] = 6;
        Chunk(w, "IHDR", ihdr);
        Chunk(w, "IDAT", raw.ToArray());
        Chunk(w, "IEND", []);
        return s.ToArray();
    }

    /// <summary>Index of a colour in the 6×6×6 cube; 216 is transparent.</summary>
    static byte Index(byte r, byte g, byte b, byte a, bool transparent) =>
        transparent && a < 128 ? (byte)216 : (byte)((r + 25) / 51 * 36 + (g + 25) / 51 * 6 + (b + 25) / 51);

    /// <summary>A GIF89a of the frames, each with its delay in hundredths; colours on a 6×6×6 cube, and
    /// LZW codes kept at 9 bits by a clear code every 250 pixels.</summary>
    public static byte[] Gif(int width, int height, IEnumerable<(byte[] Rgba, uint Delay)> frames, bool looped, bool transparent)
    {
        var s = new MemoryStream();
        var w = new BinaryWriter(s);
        w.Write("GIF89a"u8);
        w.Write((ushort)width); w.Write((ushort)height);
        w.Write((byte)0xF7); w.Write((byte)0); w.Write((byte)0);
        for (int i = 0; i < 256; i++)
            if (i < 216) { w.Write((byte)(i / 36 * 51)); w.Write((byte)(i / 6 % 6 * 51)); w.Write((byte)(i % 6 * 51)); }
            else { w.Write((byte)0); w.Write((byte)0); w.Write((byte)0); }
        if (looped) { w.Write(new byte[] { 0x21, 0xFF, 11 }); w.Write("NETSCAPE2.0"u8); w.Write(new byte[] { 3, 1, 0, 0, 0 }); }
        foreach (var (rgba, delay) in frames)
        {
            w.Write(new byte[] { 0x21, 0xF9, 4, (byte)(transparent ? 0x09 : 0x04) });
            w.Write((ushort)delay); w.Write((byte)216); w.Write((byte)0);
            w.Write((byte)0x2C); w.Write((ushort)0); w.Write((ushort)0); w.Write((ushort)width); w.Write((ushort)height); w.Write((byte)0);
            w.Write((byte)8);
            var bits = new List<byte>();
            int acc = 0, n = 0;
            void Code(int c) { acc |= c << n; n += 9; while (n >= 8) { bits.Add((byte)acc); acc >>= 8; n -= 8; } }
            Code(256);
            for (int i = 0; i < width * height; i++)
            {
                if (i > 0 && i % 250 == 0) Code(256);
                Code(Index(rgba[4 * i], rgba[4 * i + 1], rgba[4 * i + 2], rgba[4 * i + 3], transparent));
            }
            Code(257);
            if (n > 0) bits.Add((byte)acc);
            foreach (var block in bits.Chunk(255)) { w.Write((byte)block.Length); w.Write(block); }
            w.Write((byte)0);
        }
        w.Write((byte)0x3B);
        return s.ToArray();
    }
}
