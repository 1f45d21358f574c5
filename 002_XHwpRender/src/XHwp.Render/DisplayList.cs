using System.Buffers.Binary;
using System.Text;
using XHwp.Core;

namespace XHwp.Render;

/// <summary>
/// Display-list bytes decoded into pages of <see cref="DlItem"/> records. Little-endian;
/// coordinates in HWPUNIT on the page; a string is u16 byte length + UTF-8.
/// <code>
/// file := "XDL1" u32 pageCount page*
/// page := i32 width i32 height u32 itemCount item*
/// item := u16 tag u32 payloadLength payload
/// </code>
/// Tags: 1 DlFont (joins the font table that DlGlyphs.Font indexes), 2 DlRect, 3 DlLine, 4 DlPath,
/// 5 DlGlyphs, 6 DlImage, 7 DlClipPush, 8 DlClipPop; an unknown tag is skipped by its length.
/// </summary>
public sealed class DisplayList
{
    public sealed record Page(int Width, int Height, IReadOnlyList<DlItem> Items);

    public List<DlFont> Fonts { get; } = [];
    public List<Page> Pages { get; } = [];

    /// <exception cref="InvalidDataException">The bytes are not a display list.</exception>
    public static DisplayList Decode(ReadOnlySpan<byte> bytes)
    {
        var r = new Reader(bytes.ToArray());
        if (bytes.Length < 8 || !bytes[..4].SequenceEqual("XDL1"u8)) throw new InvalidDataException("not a display list");
        r.At = 4;
        var dl = new DisplayList();
        for (uint p = 0, pages = r.U32(); p < pages; p++)
        {
            int w = r.I32(), h = r.I32();
            var items = new List<DlItem>();
            for (uint i = 0, n = r.U32(); i < n; i++)
            {
                ushort tag = r.U16();
                int len = (int)r.U32(), end = r.At + len;
                if (end > r.Data.Length) throw new InvalidDataException("display list item past the end");
                switch (tag)
                {
                    case 1: dl.Fonts.Add(new DlFont(r.U32(), r.Str(), r.Str())); break;
                    case 2: items.Add(new DlRect(r.I32(), r.I32(), r.I32(), r.I32(), r.U32())); break;
                    case 3: items.Add(new DlLine(r.I32(), r.I32(), r.I32(), r.I32(), r.I32(), r.U32(), r.U8())); break;
                    case 4: items.Add(r.Path()); break;
                    case 5: items.Add(r.Glyphs()); break;
                    case 6: items.Add(r.Image()); break;
                    case 7: items.Add(new DlClipPush(r.I32(), r.I32(), r.I32(), r.I32())); break;
                    case 8: items.Add(new DlClipPop()); break;
                }
                r.At = end;
            }
            dl.Pages.Add(new Page(w, h, items));
        }
        return dl;
    }

    sealed class Reader(byte[] data)
    {
        public readonly byte[] Data = data;
        public int At;

        ReadOnlySpan<byte> Take(int n)
        {
            if (At + n > Data.Length) throw new InvalidDataException("display list ends early");
            var s = Data.AsSpan(At, n);
            At += n;
            return s;
        }

        public byte U8() => Take(1)[0];
        public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public short I16() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public string Str() => Encoding.UTF8.GetString(Take(U16()));
        int[] Ints(int n) => Enumerable.Range(0, n).Select(_ => I32()).ToArray();

        public DlPath Path()
        {
            uint fill = U32();
            bool hasStroke = U8() != 0;
            int strokeWidth = I32();
            uint strokeColor = U32();
            byte strokeKind = U8();
            bool evenOdd = U8() != 0;
            var cmds = new DlPathCmd[U32()];
            for (int i = 0; i < cmds.Length; i++)
            {
                var op = (DlPathOp)U8();
                cmds[i] = new DlPathCmd(op, Ints(U8()));
            }
            return new DlPath(fill, hasStroke, strokeWidth, strokeColor, strokeKind, evenOdd, cmds);
        }

        public DlGlyphs Glyphs()
        {
            uint font = U32();
            int size = I32(), sizeX = I32();
            uint color = U32();
            byte flags = U8();
            int boxDy = I32();
            var glyphs = new DlGlyph[U32()];
            for (int i = 0; i < glyphs.Length; i++) glyphs[i] = new DlGlyph(U16(), I32(), I32(), U32());
            return new DlGlyphs(font, size, sizeX, color, flags, glyphs) { BoxDy = boxDy };
        }

        public DlImage Image()
        {
            int x = I32(), y = I32(), w = I32(), h = I32();
            ushort bin = U16();
            byte has = U8();
            return new DlImage(x, y, w, h, bin)
            {
                Quad = (has & 1) != 0 ? Ints(8) : null,
                Crop = (has & 2) != 0 ? Ints(4) : null,
                Effect = (has & 4) != 0 ? new DlImageEffect((sbyte)U8(), (sbyte)U8(), U8(), I16(), U32()) : null,
            };
        }
    }
}
