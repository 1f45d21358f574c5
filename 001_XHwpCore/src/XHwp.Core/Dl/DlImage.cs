/*
 * Holds an image draw item (a rectangle plus a binary id, with optional quad, crop and color
 * effect) and the per-pixel effect math in Apply, which works in hundredths of a channel and
 * rounds back to bytes.
 */
using System;
namespace XHwp.Core;

public sealed record DlImage(int X, int Y, int W, int H, ushort BinId) : DlItem
{
    public int[]? Quad { get; init; }
    public int[]? Crop { get; init; }

    /// <summary>색상 보정(밝기·대비).</summary>
    public DlImageEffect? Effect { get; init; }
}

public readonly record struct DlImageEffect(
    sbyte Brightness, sbyte Contrast,
    byte Kind, short Sat = 0, uint Tint = 0)
{
    /// <summary>
    /// Zero brightness, contrast and saturation with a mode of 0 or above 5 make Apply return each
    /// channel unchanged.
    /// </summary>
    public bool IsIdentity => Brightness == 0 && Contrast == 0 && (Kind & ~0x40) is 0 or > 5 && Sat == 0;

    /// <summary>한 화소의 인지 밝기.</summary>
    private static int Luma(int r, int g, int b) => (r * 299 + g * 587 + b * 114) / 1000;

    public (byte R, byte G, byte B) Apply(byte r, byte g, byte b)
    {
        // Channels run in hundredths (0..25500) around midpoint 12750; e.g. v=200, Contrast 50:
        // (20000-12750)*150/100+12750=23625, output 236.
        int lift = Math.Clamp((int)Brightness, -100, 100) * 255;
        int c = 100 + Math.Clamp((int)Contrast, -100, 100);
        bool hancom = (Kind & 0x40) != 0;
        long hb = Math.Clamp((int)Brightness, -100, 100), hc = Math.Clamp((int)Contrast, -100, 100);
        long hs = hc < 0 ? 100 + hc : hc >= 100 ? 1_000_000 : 10000 / (100 - hc);
        // Flag 0x40 selects this curve; with zero brightness and contrast, hs=100 and H(v)=v.
        int H(byte v) => hc <= -100 ? 1 : (int)Math.Clamp(Math.Floor((hs * (200.0 * v - 25600 + 255 * hb) + 100.0 * (25600 + 255 * hb)) / 20000), 0, 255);
        int F(byte v) => hancom ? H(v) * 100 : Math.Clamp((v * 100 + lift - 12750) * c / 100 + 12750, 0, 25500);

        int rr = F(r), gg = F(g), bb = F(b);
        if (Sat != 0)
        {
            // Sat -100 gives s=0, collapsing every channel to the luma.
            int s = 100 + Math.Clamp((int)Sat, -100, 300);
            int y0 = Luma(rr, gg, bb);
            int M(int v) => Math.Clamp(y0 + (v - y0) * s / 100, 0, 25500);
            rr = M(rr); gg = M(gg); bb = M(bb);
        }
        int l = Luma(rr, gg, bb);
        int tr = (int)(Tint & 0xFF), tg = (int)((Tint >> 8) & 0xFF), tb = (int)((Tint >> 16) & 0xFF);
        int k = Kind & ~0x40;
        // Mode 2 thresholds at half, 4 scales luma by the tint (low byte red), and 5 blends from
        // the tint at black toward white.
        return k switch
        {
            1 or 2 => Gray(Out(k == 2 ? (l >= 12750 ? 25500 : 0) : l)),
            3 => (Out(l * 240 / 255), Out(l * 222 / 255), Out(l * 190 / 255)),
            4 => (Out(l * tr / 255), Out(l * tg / 255), Out(l * tb / 255)),
            5 => (Out(W(tr)), Out(W(tg)), Out(W(tb))),
            _ => (Out(rr), Out(gg), Out(bb)),
        };

        byte Out(int v) => (byte)((v + 50) / 100);
        static (byte R, byte G, byte B) Gray(byte v) => (v, v, v);
        int W(int t) => t * 100 + (25500 - t * 100) * l / 25500;
    }
}
