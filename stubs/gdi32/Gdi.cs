// A plain stand-in for Win32 GDI (gdi32.dll): device contexts, DIB sections, pens, brushes, fonts
// and paths, whose drawing it hands on to libgdiplus. A memory DC draws into the DIB selected into
// it. A printer DC is itself a libgdiplus graphics over its sheet (so System.Drawing's
// Graphics.FromHdc draws on the same sheet); each EndPage writes the sheet as PNG to the document's
// output file (out.png, out-2.png, …), and without an output file the sheet goes nowhere.
using System.Runtime.InteropServices;
using static GdiStub.GdiPlus;

namespace GdiStub;

sealed unsafe class Dib { public byte* Bits; public nint Bitmap; public int W, H; }
sealed class Brush { public uint Color; }
sealed class Pen { public uint Color; public int Width, Style; }
sealed class Font { public string Face = ""; public int Height; public bool Bold, Italic; }
sealed class FontResource { public nint Collection; }

sealed unsafe class Dc
{
    public nint Graphics, Bitmap = Gdi.StockBitmap, Brush = Gdi.StockBrush, Pen = Gdi.StockPen, Font = Gdi.StockFont;
    public uint TextColor, TextAlign;
    public int FillMode = 1, BkMode = 2, CurX, CurY;
    public readonly int Thread = Environment.CurrentManagedThreadId;
    public List<int> PathPoints = [];
    public List<byte> PathTypes = [];
    public List<(nint Brush, nint Pen, nint Font, uint TextColor, uint TextAlign, int FillMode, uint State)> Saved = [];
    // a printer DC's sheet
    public bool Printer;
    public byte* Sheet;
    public nint SheetBitmap;
    public int Side, W, H, Dpi = 96, PageNo;
    public string? Output;
}

static unsafe class Gdi
{
    public const nint StockBitmap = 1, StockBrush = 2, StockPen = 3, StockFont = 4;
    const int PrinterDpi = 150;
    static readonly Dictionary<nint, object> Objects = [];
    static nint _next = 0x1000;

    static nint Add(object o) { lock (Objects) { _next += 8; Objects[_next] = o; return _next; } }
    static T? Get<T>(nint h) where T : class { lock (Objects) return Objects.GetValueOrDefault(h) as T; }
    static Dc? D(nint h) => Get<Dc>(h);

    // ---- device contexts and bitmaps ----

    [UnmanagedCallersOnly(EntryPoint = "CreateCompatibleDC")]
    static nint CreateCompatibleDC(nint dc) { Start(); return Add(new Dc()); }

    [UnmanagedCallersOnly(EntryPoint = "CreateDIBSection")]
    static nint CreateDIBSection(nint dc, int* bi, uint usage, void** bits, nint section, uint offset)
    {
        Start();
        int w = bi[1], h = Math.Abs(bi[2]);
        if (w <= 0 || h <= 0 || ((ushort*)bi)[7] != 32) return 0;
        var dib = new Dib { W = w, H = h, Bits = (byte*)NativeMemory.AllocZeroed((nuint)w * (nuint)h * 4) };
        nint bmp;
        GdipCreateBitmapFromScan0(w, h, w * 4, PARGB, dib.Bits, &bmp);
        dib.Bitmap = bmp;
        *bits = dib.Bits;
        return Add(dib);
    }

    static void Target(Dc dc, nint bitmapHandle)
    {
        if (dc.Graphics != 0) { GdipDeleteGraphics(dc.Graphics); dc.Graphics = 0; }
        dc.Bitmap = bitmapHandle;
        if (Get<Dib>(bitmapHandle) is { } dib)
        {
            nint g;
            GdipGetImageGraphicsContext(dib.Bitmap, &g);
            GdipSetSmoothingMode(g, 4);
            dc.Graphics = g;
        }
    }

    [UnmanagedCallersOnly(EntryPoint = "SelectObject")]
    static nint SelectObject(nint h, nint obj)
    {
        if (D(h) is not { } dc) return 0;
        nint old;
        lock (Objects) old = obj == StockBitmap || Objects.GetValueOrDefault(obj) is Dib ? dc.Bitmap
            : obj == StockBrush || Objects.GetValueOrDefault(obj) is Brush ? dc.Brush
            : obj == StockPen || Objects.GetValueOrDefault(obj) is Pen ? dc.Pen
            : obj == StockFont || Objects.GetValueOrDefault(obj) is Font ? dc.Font : 0;
        if (old == 0) return 0;
        if (old == dc.Bitmap) { if (!dc.Printer) Target(dc, obj); }
        else if (old == dc.Brush) dc.Brush = obj;
        else if (old == dc.Pen) dc.Pen = obj;
        else dc.Font = obj;
        return old;
    }

    [UnmanagedCallersOnly(EntryPoint = "DeleteObject")]
    static int DeleteObject(nint h)
    {
        object? o;
        lock (Objects) { if (!Objects.Remove(h, out o)) return h is > 0 and <= StockFont ? 1 : 0; }
        if (o is Dib dib) { GdipDisposeImage(dib.Bitmap); NativeMemory.Free(dib.Bits); }
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "DeleteDC")]
    static int DeleteDC(nint h)
    {
        if (D(h) is not { } dc) return 0;
        lock (Objects) Objects.Remove(h);
        if (dc.Graphics != 0) GdipDeleteGraphics(dc.Graphics);
        if (dc.Printer) { GdipDisposeImage(dc.SheetBitmap); NativeMemory.Free(dc.Sheet); }
        return 1;
    }

    /// <summary>Flushes the drawing of the calling thread's DCs, as GDI's batch is per thread.</summary>
    [UnmanagedCallersOnly(EntryPoint = "GdiFlush")]
    static int GdiFlush()
    {
        var me = Environment.CurrentManagedThreadId;
        lock (Objects) foreach (var dc in Objects.Values.OfType<Dc>()) if (dc.Graphics != 0 && dc.Thread == me) GdipFlush(dc.Graphics, 1);
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "GetDeviceCaps")]
    static int GetDeviceCaps(nint h, int index)
    {
        if (D(h) is not { } dc) return 0;
        var (w, hgt) = dc.Printer ? (dc.W, dc.H) : Get<Dib>(dc.Bitmap) is { } d ? (d.W, d.H) : (1, 1);
        return index switch { 88 or 90 => dc.Dpi, 8 or 110 => w, 10 or 111 => hgt, _ => 0 };
    }

    // ---- objects ----

    [UnmanagedCallersOnly(EntryPoint = "CreateSolidBrush")]
    static nint CreateSolidBrush(uint color) => Add(new Brush { Color = color });

    [UnmanagedCallersOnly(EntryPoint = "CreatePen")]
    static nint CreatePen(int style, int width, uint color) => Add(new Pen { Style = style, Width = Math.Max(1, width), Color = color });

    [UnmanagedCallersOnly(EntryPoint = "CreateFontIndirectW")]
    static nint CreateFontIndirectW(int* lf)
    {
        var face = new string((char*)((byte*)lf + 28));
        return Add(new Font { Face = face, Height = Math.Abs(lf[0]), Bold = lf[4] >= 600, Italic = ((byte*)lf)[20] != 0 });
    }

    /// <summary>Loads the font into a private libgdiplus collection; 0 when libgdiplus cannot read it. Its
    /// bytes, kept in a file, also join fontconfig's application fonts, where ExtTextOutW finds its face.</summary>
    [UnmanagedCallersOnly(EntryPoint = "AddFontMemResourceEx")]
    static nint AddFontMemResourceEx(void* data, uint size, nint reserved, uint* count)
    {
        Start();
        nint coll;
        int n = 0;
        GdipNewPrivateFontCollection(&coll);
        if (GdipPrivateAddMemoryFont(coll, data, (int)size) != 0 || GdipGetFontCollectionFamilyCount(coll, &n) != 0 || n == 0)
        { GdipDeletePrivateFontCollection(&coll); *count = 0; return 0; }
        *count = (uint)n;
        AddAppFont(new ReadOnlySpan<byte>(data, (int)size));
        return Add(new FontResource { Collection = coll });
    }

    [UnmanagedCallersOnly(EntryPoint = "RemoveFontMemResourceEx")]
    static int RemoveFontMemResourceEx(nint h)
    {
        if (Get<FontResource>(h) is not { } r) return 0;
        lock (Objects) Objects.Remove(h);
        var coll = r.Collection;
        GdipDeletePrivateFontCollection(&coll);
        return 1;
    }

    // ---- drawing state ----

    [UnmanagedCallersOnly(EntryPoint = "SetPolyFillMode")]
    static int SetPolyFillMode(nint h, int mode) { if (D(h) is not { } dc) return 0; var o = dc.FillMode; dc.FillMode = mode; return o; }

    [UnmanagedCallersOnly(EntryPoint = "SetTextColor")]
    static uint SetTextColor(nint h, uint c) { if (D(h) is not { } dc) return 0xFFFFFFFF; var o = dc.TextColor; dc.TextColor = c; return o; }

    [UnmanagedCallersOnly(EntryPoint = "SetBkMode")]
    static int SetBkMode(nint h, int mode) { if (D(h) is not { } dc) return 0; var o = dc.BkMode; dc.BkMode = mode; return o; }

    [UnmanagedCallersOnly(EntryPoint = "SetTextAlign")]
    static uint SetTextAlign(nint h, uint align) { if (D(h) is not { } dc) return 0xFFFFFFFF; var o = dc.TextAlign; dc.TextAlign = align; return o; }

    [UnmanagedCallersOnly(EntryPoint = "SaveDC")]
    static int SaveDC(nint h)
    {
        if (D(h) is not { } dc) return 0;
        uint state = 0;
        if (dc.Graphics != 0) GdipSaveGraphics(dc.Graphics, &state);
        dc.Saved.Add((dc.Brush, dc.Pen, dc.Font, dc.TextColor, dc.TextAlign, dc.FillMode, state));
        return dc.Saved.Count;
    }

    [UnmanagedCallersOnly(EntryPoint = "RestoreDC")]
    static int RestoreDC(nint h, int level)
    {
        if (D(h) is not { } dc) return 0;
        int at = level < 0 ? dc.Saved.Count + level : level - 1;
        if (at < 0 || at >= dc.Saved.Count) return 0;
        var s = dc.Saved[at];
        dc.Saved.RemoveRange(at, dc.Saved.Count - at);
        (dc.Brush, dc.Pen, dc.Font, dc.TextColor, dc.TextAlign, dc.FillMode) = (s.Brush, s.Pen, s.Font, s.TextColor, s.TextAlign, s.FillMode);
        if (dc.Graphics != 0) GdipRestoreGraphics(dc.Graphics, s.State);
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "IntersectClipRect")]
    static int IntersectClipRect(nint h, int l, int t, int r, int b)
    {
        if (D(h) is not { Graphics: not 0 } dc) return 0;
        GdipSetClipRectI(dc.Graphics, l, t, r - l, b - t, Intersect);
        return 2;
    }

    // ---- lines and paths ----

    static nint GpPen(Dc dc)
    {
        var p = Get<Pen>(dc.Pen) ?? new Pen { Color = 0, Width = 1 };
        nint pen;
        GdipCreatePen1(Argb(p.Color), p.Width, UnitPixel, &pen);
        if (p.Style is 1 or 2) GdipSetPenDashStyle(pen, p.Style);
        return pen;
    }

    [UnmanagedCallersOnly(EntryPoint = "MoveToEx")]
    static int MoveToEx(nint h, int x, int y, int* old)
    {
        if (D(h) is not { } dc) return 0;
        if (old != null) { old[0] = dc.CurX; old[1] = dc.CurY; }
        (dc.CurX, dc.CurY) = (x, y);
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "LineTo")]
    static int LineTo(nint h, int x, int y)
    {
        if (D(h) is not { } dc) return 0;
        if (dc.Graphics != 0)
        {
            var pen = GpPen(dc);
            GdipDrawLineI(dc.Graphics, pen, dc.CurX, dc.CurY, x, y);
            GdipDeletePen(pen);
        }
        (dc.CurX, dc.CurY) = (x, y);
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "BeginPath")]
    static int BeginPath(nint h) { if (D(h) is not { } dc) return 0; dc.PathPoints.Clear(); dc.PathTypes.Clear(); return 1; }

    [UnmanagedCallersOnly(EntryPoint = "EndPath")]
    static int EndPath(nint h) => D(h) != null ? 1 : 0;

    /// <summary>PT_MOVETO 6, PT_LINETO 2, PT_BEZIERTO 4, | PT_CLOSEFIGURE 1 → GDI+ start 0, line 1, bezier 3, | close 0x80.</summary>
    [UnmanagedCallersOnly(EntryPoint = "PolyDraw")]
    static int PolyDraw(nint h, int* pts, byte* types, int count)
    {
        if (D(h) is not { } dc) return 0;
        for (int i = 0; i < count; i++)
        {
            dc.PathPoints.Add(pts[2 * i]); dc.PathPoints.Add(pts[2 * i + 1]);
            byte t = (types[i] & 6) switch { 6 => 0, 2 => 1, _ => 3 };
            dc.PathTypes.Add((byte)(t | ((types[i] & 1) != 0 ? 0x80 : 0)));
        }
        return 1;
    }

    static int Draw(nint h, bool fill, bool stroke)
    {
        if (D(h) is not { } dc) return 0;
        if (dc.Graphics != 0 && dc.PathTypes.Count > 0)
        {
            nint path;
            var pts = dc.PathPoints.ToArray();
            var types = dc.PathTypes.ToArray();
            fixed (int* p = pts) fixed (byte* t = types) GdipCreatePath2I(p, t, types.Length, dc.FillMode == 1 ? 0 : 1, &path);
            if (fill)
            {
                nint brush;
                GdipCreateSolidFill(Argb((Get<Brush>(dc.Brush) ?? new Brush { Color = 0xFFFFFF }).Color), &brush);
                GdipFillPath(dc.Graphics, brush, path);
                GdipDeleteBrush(brush);
            }
            if (stroke) { var pen = GpPen(dc); GdipDrawPath(dc.Graphics, pen, path); GdipDeletePen(pen); }
            GdipDeletePath(path);
        }
        dc.PathPoints.Clear(); dc.PathTypes.Clear();
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "FillPath")] static int FillPath(nint h) => Draw(h, true, false);
    [UnmanagedCallersOnly(EntryPoint = "StrokeAndFillPath")] static int StrokeAndFillPath(nint h) => Draw(h, true, true);

    // ---- text and images ----

    /// <summary>Draws with the selected font's family (a sans-serif where libgdiplus has none of that name).</summary>
    [UnmanagedCallersOnly(EntryPoint = "ExtTextOutW")]
    static int ExtTextOutW(nint h, int x, int y, uint options, int* rect, char* text, uint count, int* dx)
    {
        if (D(h) is not { Graphics: not 0 } dc) return 0;
        var f = Get<Font>(dc.Font) ?? new Font { Height = 16 };
        nint family, font, brush;
        fixed (char* name = f.Face)
            if (GdipCreateFontFamilyFromName(name, 0, &family) != 0 && GdipGetGenericFontFamilySansSerif(&family) != 0) return 0;
        int style = (f.Bold ? 1 : 0) | (f.Italic ? 2 : 0);
        ushort em, ascent;
        GdipGetEmHeight(family, style, &em);
        GdipGetCellAscent(family, style, &ascent);
        GdipCreateFont(family, Math.Max(1, f.Height), style, UnitPixel, &font);
        GdipCreateSolidFill(Argb(dc.TextColor), &brush);
        float top = (dc.TextAlign & 24) == 24 && em > 0 ? y - f.Height * ascent / (float)em : y;
        float* layout = stackalloc float[] { x, top, 0, 0 };
        GdipDrawString(dc.Graphics, text, (int)count, font, layout, 0, brush);
        GdipDeleteBrush(brush); GdipDeleteFont(font); GdipDeleteFontFamily(family);
        return 1;
    }

    /// <summary>Draws the source DC's DIB over the destination by its premultiplied alpha (AC_SRC_ALPHA);
    /// the blend's constant alpha is taken as opaque, the only one the library passes.</summary>
    [UnmanagedCallersOnly(EntryPoint = "GdiAlphaBlend")]
    static int GdiAlphaBlend(nint h, int x, int y, int w, int hgt, nint src, int sx, int sy, int sw, int sh, uint blend)
    {
        if (D(h) is not { Graphics: not 0 } dc || D(src) is not { } s || Get<Dib>(s.Bitmap) is not { } dib) return 0;
        return GdipDrawImageRectRectI(dc.Graphics, dib.Bitmap, x, y, w, hgt, sx, sy, sw, sh, UnitPixel, 0, 0, 0) == 0 ? 1 : 0;
    }

    // ---- printer DCs ----

    /// <summary>The sheet from a DEVMODEW: orientation at 76, paper size at 78 (9 A4, 8 A3, …),
    /// else length and width at 80 and 82, in 0.1 mm.</summary>
    static (int W, int H) SheetOf(byte* dm)
    {
        short orient = *(short*)(dm + 76), paper = *(short*)(dm + 78);
        var (w, h) = paper switch
        {
            8 => (2970, 4200), 9 => (2100, 2970), 11 => (1480, 2100), 12 => (2570, 3640), 13 => (1820, 2570),
            1 => (2159, 2794), 5 => (2159, 3556), _ => (*(short*)(dm + 82), *(short*)(dm + 80)),
        };
        if (orient == 2) (w, h) = (h, w);
        return ((int)Math.Round(w / 254.0 * PrinterDpi), (int)Math.Round(h / 254.0 * PrinterDpi));
    }

    /// <summary>The DC handle is the libgdiplus graphics itself, over a square buffer that holds the
    /// sheet in either orientation, so that it stays the same across ResetDCW.</summary>
    [UnmanagedCallersOnly(EntryPoint = "CreateDCW")]
    static nint CreateDCW(char* driver, char* device, char* output, byte* devmode)
    {
        if (devmode == null) return 0;
        Start();
        var (w, h) = SheetOf(devmode);
        var dc = new Dc { Printer = true, W = w, H = h, Dpi = PrinterDpi, Side = Math.Max(w, h) };
        dc.Sheet = (byte*)NativeMemory.AllocZeroed((nuint)dc.Side * (nuint)dc.Side * 4);
        nint bmp, g;
        GdipCreateBitmapFromScan0(dc.Side, dc.Side, dc.Side * 4, PARGB, dc.Sheet, &bmp);
        GdipGetImageGraphicsContext(bmp, &g);
        GdipSetSmoothingMode(g, 4);
        (dc.SheetBitmap, dc.Graphics) = (bmp, g);
        lock (Objects) Objects[g] = dc;
        return g;
    }

    [UnmanagedCallersOnly(EntryPoint = "ResetDCW")]
    static nint ResetDCW(nint h, byte* devmode)
    {
        if (D(h) is not { Printer: true } dc || devmode == null) return 0;
        var (w, hgt) = SheetOf(devmode);
        if (Math.Max(w, hgt) > dc.Side) return 0;
        (dc.W, dc.H) = (w, hgt);
        return h;
    }

    [UnmanagedCallersOnly(EntryPoint = "StartDocW")]
    static int StartDocW(nint h, nint* docInfo)
    {
        if (D(h) is not { Printer: true } dc) return 0;
        dc.Output = docInfo[2] != 0 ? new string((char*)docInfo[2]) : null;
        dc.PageNo = 0;
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "StartPage")]
    static int StartPage(nint h)
    {
        if (D(h) is not { Printer: true } dc) return 0;
        GdipGraphicsClear(dc.Graphics, 0xFFFFFFFF);
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "EndPage")]
    static int EndPage(nint h)
    {
        if (D(h) is not { Printer: true } dc) return 0;
        GdipFlush(dc.Graphics, 1);
        if (++dc.PageNo >= 1 && dc.Output is { } output)
        {
            var path = dc.PageNo == 1 ? output
                : Path.Combine(Path.GetDirectoryName(output) ?? "", $"{Path.GetFileNameWithoutExtension(output)}-{dc.PageNo}{Path.GetExtension(output)}");
            nint sheet;
            GdipCreateBitmapFromScan0(dc.W, dc.H, dc.Side * 4, PARGB, dc.Sheet, &sheet);
            var png = PngEncoder;
            int status;
            fixed (char* p = path) status = GdipSaveImageToFile(sheet, p, &png, 0);
            GdipDisposeImage(sheet);
            if (status != 0) return -1;
        }
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "EndDoc")]
    static int EndDoc(nint h) => D(h) is { Printer: true } ? 1 : 0;

    [UnmanagedCallersOnly(EntryPoint = "AbortDoc")]
    static int AbortDoc(nint h) => D(h) is { Printer: true } ? 1 : 0;
}
