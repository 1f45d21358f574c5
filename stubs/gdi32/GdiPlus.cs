// The flat GDI+ calls of Debian's libgdiplus that the GDI stand-in hands its drawing on to.
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace GdiStub;

static unsafe class GdiPlus
{
    const string Lib = "libgdiplus";
    public const int PARGB = 0x000E200B, UnitPixel = 2, Intersect = 1;

    struct StartupInput { public uint Version; public nint Callback; public int NoThread, NoCodecs; }

    static int _started;

    public static void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        nuint token;
        var input = new StartupInput { Version = 1 };
        GdiplusStartup(&token, &input, null);
    }

    [DllImport(Lib)] static extern int GdiplusStartup(nuint* token, StartupInput* input, void* output);
    [DllImport(Lib)] public static extern int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, byte* scan0, nint* bitmap);
    [DllImport(Lib)] public static extern int GdipGetImageGraphicsContext(nint image, nint* graphics);
    [DllImport(Lib)] public static extern int GdipDeleteGraphics(nint g);
    [DllImport(Lib)] public static extern int GdipDisposeImage(nint image);
    [DllImport(Lib)] public static extern int GdipSetSmoothingMode(nint g, int mode);
    [DllImport(Lib)] public static extern int GdipGraphicsClear(nint g, uint argb);
    [DllImport(Lib)] public static extern int GdipFlush(nint g, int intention);
    [DllImport(Lib)] public static extern int GdipCreateSolidFill(uint argb, nint* brush);
    [DllImport(Lib)] public static extern int GdipDeleteBrush(nint brush);
    [DllImport(Lib)] public static extern int GdipCreatePen1(uint argb, float width, int unit, nint* pen);
    [DllImport(Lib)] public static extern int GdipSetPenDashStyle(nint pen, int style);
    [DllImport(Lib)] public static extern int GdipDeletePen(nint pen);
    [DllImport(Lib)] public static extern int GdipDrawLineI(nint g, nint pen, int x1, int y1, int x2, int y2);
    [DllImport(Lib)] public static extern int GdipCreatePath2I(int* points, byte* types, int count, int fillMode, nint* path);
    [DllImport(Lib)] public static extern int GdipDeletePath(nint path);
    [DllImport(Lib)] public static extern int GdipFillPath(nint g, nint brush, nint path);
    [DllImport(Lib)] public static extern int GdipDrawPath(nint g, nint pen, nint path);
    [DllImport(Lib)] public static extern int GdipSetClipRectI(nint g, int x, int y, int w, int h, int mode);
    [DllImport(Lib)] public static extern int GdipSaveGraphics(nint g, uint* state);
    [DllImport(Lib)] public static extern int GdipRestoreGraphics(nint g, uint state);
    [DllImport(Lib)] public static extern int GdipDrawImageRectRectI(nint g, nint image, int dx, int dy, int dw, int dh, int sx, int sy, int sw, int sh, int unit, nint attrs, nint callback, nint data);
    [DllImport(Lib)] public static extern int GdipCreateFontFamilyFromName(char* name, nint collection, nint* family);
    [DllImport(Lib)] public static extern int GdipGetGenericFontFamilySansSerif(nint* family);
    [DllImport(Lib)] public static extern int GdipDeleteFontFamily(nint family);
    [DllImport(Lib)] public static extern int GdipGetEmHeight(nint family, int style, ushort* em);
    [DllImport(Lib)] public static extern int GdipGetCellAscent(nint family, int style, ushort* ascent);
    [DllImport(Lib)] public static extern int GdipCreateFont(nint family, float size, int style, int unit, nint* font);
    [DllImport(Lib)] public static extern int GdipDeleteFont(nint font);
    [DllImport(Lib)] public static extern int GdipDrawString(nint g, char* text, int len, nint font, float* layoutRect, nint format, nint brush);
    [DllImport(Lib)] public static extern int GdipNewPrivateFontCollection(nint* collection);
    [DllImport(Lib)] public static extern int GdipPrivateAddMemoryFont(nint collection, void* memory, int length);
    [DllImport(Lib)] public static extern int GdipGetFontCollectionFamilyCount(nint collection, int* count);
    [DllImport(Lib)] public static extern int GdipDeletePrivateFontCollection(nint* collection);
    [DllImport(Lib)] public static extern int GdipSaveImageToFile(nint image, char* file, Guid* encoder, nint parameters);

    [DllImport(Lib)] static extern int GdipNewInstalledFontCollection(nint* collection);
    [DllImport("libfontconfig.so.1")] static extern int FcConfigAppFontAddFile(nint config, string file);
    [DllImport("libpangoft2-1.0.so.0")] static extern void pango_fc_font_map_config_changed(nint fontMap);

    static readonly HashSet<string> AppFonts = [];

    /// <summary>Adds font bytes, as a file named by their hash, to fontconfig's application fonts once, and
    /// has the pango font map of libgdiplus's installed collection (the third field of its collection)
    /// list its fonts anew.</summary>
    public static void AddAppFont(ReadOnlySpan<byte> font)
    {
        var file = Path.Combine(Path.GetTempPath(), $"xhwp-gdi-{Convert.ToHexString(SHA256.HashData(font))}.ttf");
        lock (AppFonts)
        {
            if (!AppFonts.Add(file)) return;
            File.WriteAllBytes(file, font.ToArray());
            FcConfigAppFontAddFile(0, file);
            nint installed;
            if (GdipNewInstalledFontCollection(&installed) == 0) pango_fc_font_map_config_changed(((nint*)installed)[2]);
        }
    }

    public static readonly Guid PngEncoder = new("557cf406-1a04-11d3-9a73-0000f81ef32e");

    /// <summary>COLORREF 0x00BBGGRR as opaque ARGB.</summary>
    public static uint Argb(uint colorRef) =>
        0xFF000000u | ((colorRef & 0xFF) << 16) | (colorRef & 0xFF00) | ((colorRef >> 16) & 0xFF);
}
