using System.Drawing;
using System.Drawing.Imaging;

namespace XHwp.Render;

/// <summary>
/// GDI 32bpp top-down DIB for off-screen page rendering. Drawing goes through
/// real Win32 GDI into <see cref="Dc"/>, and <see cref="Bits"/> exposes the
/// same pixel buffer.
/// </summary>
public sealed class PageBitmap : IDisposable
{
    private nint _bmp;
    private nint _old;

    public int Width { get; }
    public int Height { get; }
    public int Stride => Width * 4;

    /// <summary>Memory DC with the page bitmap selected in.</summary>
    public nint Dc { get; private set; }

    /// <summary>
    /// Top-down premultiplied-ARGB pixel pointer; bytes laid out B,G,R,A
    /// per pixel and <see cref="Stride"/> bytes per row.
    /// </summary>
    public unsafe byte* Bits { get; }

    public unsafe PageBitmap(int width, int height)
    {
        // A width or height of 0 or less becomes 1.
        Width = Math.Max(1, width);
        Height = Math.Max(1, height);

        var bi = new Gdi.BITMAPINFOHEADER();
        bi.biSize = (uint)sizeof(Gdi.BITMAPINFOHEADER);
        bi.biWidth = Width;
        bi.biHeight = -Height; // negative = top-down rows
        bi.biPlanes = 1;
        bi.biBitCount = 32;

        Dc = Gdi.CreateCompatibleDC(0);
        void* bits;
        _bmp = Gdi.CreateDIBSection(Dc, &bi, 0, &bits, 0, 0);
        if (_bmp == 0)
        {
            // Dispose never runs when the constructor throws, so the DC is released here.
            Gdi.DeleteDC(Dc);
            throw new OutOfMemoryException($"DIB {Width}x{Height}");
        }
        Bits = (byte*)bits;
        // The previous object is kept so Dispose can select it back before deleting the bitmap.
        _old = Gdi.SelectObject(Dc, _bmp);
    }

    /// <summary>Drains pending GDI commands so <see cref="Bits"/> is valid.</summary>
    public static void Flush() => Gdi.GdiFlush();

    public unsafe void Clear(Color c)
    {
        // Pending GDI drawing must land before the buffer is overwritten.
        Gdi.GdiFlush();
        // For example, v = 255 and A = 128 give (32640 + 127) / 255 = 128.
        uint P(byte v) => (uint)((v * c.A + 127) / 255); // the buffer is premultiplied
        uint argb = P(c.B) | (P(c.G) << 8) | (P(c.R) << 16) | ((uint)c.A << 24);
        // Stride is exactly Width * 4, so rows are contiguous and one fill covers the whole
        // buffer.
        new Span<uint>(Bits, Width * Height).Fill(argb);
    }

    public unsafe byte[] ToArray()
    {
        Gdi.GdiFlush();
        return new ReadOnlySpan<byte>(Bits, Stride * Height).ToArray();
    }

    public unsafe void SavePng(string path)
    {
        Gdi.GdiFlush();
        // The wrapper shares the DIB memory without copying and is disposed before this returns.
        using var wrap = new Bitmap(Width, Height, Stride,
            PixelFormat.Format32bppPArgb, (nint)Bits);
        wrap.Save(path, ImageFormat.Png);
    }

    public void Dispose()
    {
        // Dc is zeroed below, so repeat calls do nothing.
        if (Dc == 0)
        {
            return;
        }
        Gdi.SelectObject(Dc, _old);
        Gdi.DeleteObject(_bmp);
        Gdi.DeleteDC(Dc);
        Dc = 0;
    }
}
