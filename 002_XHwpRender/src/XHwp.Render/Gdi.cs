using System.Runtime.InteropServices;

namespace XHwp.Render;

/// <summary>The Win32 GDI calls that page rendering draws with (gdi32.dll).</summary>
public static unsafe class Gdi
{
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct LOGFONTW
    {
        public int lfHeight;
        public int lfWidth;
        public int lfEscapement;
        public int lfOrientation;
        public int lfWeight;
        public byte lfItalic;
        public byte lfUnderline;
        public byte lfStrikeOut;
        public byte lfCharSet;
        public byte lfOutPrecision;
        public byte lfClipPrecision;
        public byte lfQuality;
        public byte lfPitchAndFamily;
        public fixed char lfFaceName[32];
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT(int x, int y) { public int x = x, y = y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

    public const byte PT_CLOSEFIGURE = 1, PT_LINETO = 2, PT_BEZIERTO = 4, PT_MOVETO = 6;
    public const int ALTERNATE = 1, WINDING = 2, TRANSPARENT = 1, PS_SOLID = 0, PS_DASH = 1, PS_DOT = 2;
    public const uint TA_BASELINE = 24;
    public const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1;

    [DllImport("gdi32.dll")] public static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] public static extern nint CreateDIBSection(nint dc, BITMAPINFOHEADER* bi, uint usage, void** bits, nint section, uint offset);
    [DllImport("gdi32.dll")] public static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] public static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] public static extern bool GdiFlush();
    [DllImport("gdi32.dll")] public static extern nint CreateFontIndirectW(LOGFONTW* lf);
    [DllImport("gdi32.dll")] public static extern nint AddFontMemResourceEx(void* font, uint size, nint reserved, uint* count);
    [DllImport("gdi32.dll")] public static extern bool RemoveFontMemResourceEx(nint handle);

    [DllImport("gdi32.dll")] public static extern nint CreateSolidBrush(uint color);
    [DllImport("gdi32.dll")] public static extern nint CreatePen(int style, int width, uint color);
    [DllImport("gdi32.dll")] public static extern bool MoveToEx(nint dc, int x, int y, POINT* old);
    [DllImport("gdi32.dll")] public static extern bool LineTo(nint dc, int x, int y);
    [DllImport("gdi32.dll")] public static extern bool BeginPath(nint dc);
    [DllImport("gdi32.dll")] public static extern bool EndPath(nint dc);
    [DllImport("gdi32.dll")] public static extern bool PolyDraw(nint dc, POINT* points, byte* types, int count);
    [DllImport("gdi32.dll")] public static extern bool FillPath(nint dc);
    [DllImport("gdi32.dll")] public static extern bool StrokeAndFillPath(nint dc);
    [DllImport("gdi32.dll")] public static extern int SetPolyFillMode(nint dc, int mode);
    [DllImport("gdi32.dll")] public static extern int SaveDC(nint dc);
    [DllImport("gdi32.dll")] public static extern bool RestoreDC(nint dc, int saved);
    [DllImport("gdi32.dll")] public static extern int IntersectClipRect(nint dc, int left, int top, int right, int bottom);
    [DllImport("gdi32.dll")] public static extern uint SetTextColor(nint dc, uint color);
    [DllImport("gdi32.dll")] public static extern int SetBkMode(nint dc, int mode);
    [DllImport("gdi32.dll")] public static extern uint SetTextAlign(nint dc, uint align);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] public static extern bool ExtTextOutW(nint dc, int x, int y, uint options, RECT* rect, string text, uint count, int* dx);
    [DllImport("gdi32.dll")] public static extern bool GdiAlphaBlend(nint dc, int x, int y, int w, int h, nint src, int sx, int sy, int sw, int sh, BLENDFUNCTION blend);
}
