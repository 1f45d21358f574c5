using System.Drawing;
using System.Drawing.Imaging;
using XHwp.Core;
using static XHwp.Render.Gdi;

namespace XHwp.Render;

/// <summary>
/// Paints one page of a <see cref="DisplayList"/> into a GDI device context: HWPUNIT × scale + offset
/// gives device pixels (vertically × scaleY, where given). Glyphs are filled from their Office outline
/// where the face has one, else drawn as text with the face's HFONT.
/// </summary>
public sealed unsafe class PageRenderer(GdiFonts fonts, ImageCache images)
{
    public void Paint(nint dc, DisplayList dl, int page, double scale, double ox, double oy, double? scaleY = null)
    {
        double sy = scaleY ?? scale;
        int X(double v) => (int)Math.Round(ox + v * scale);
        int Y(double v) => (int)Math.Round(oy + v * sy);
        int saved = SaveDC(dc);
        foreach (var item in dl.Pages[page].Items)
            switch (item)
            {
                case DlRect r:
                    Fill(dc, [new(X(r.X), Y(r.Y)), new(X(r.X + r.W), Y(r.Y)), new(X(r.X + r.W), Y(r.Y + r.H)), new(X(r.X), Y(r.Y + r.H))],
                        [PT_MOVETO, PT_LINETO, PT_LINETO, PT_LINETO | PT_CLOSEFIGURE], r.Fill, false);
                    break;
                case DlLine l:
                {
                    var pen = CreatePen(PenStyle(l.Kind), Math.Max(1, (int)Math.Round(l.Width * scale)), l.Color);
                    var old = SelectObject(dc, pen);
                    MoveToEx(dc, X(l.X1), Y(l.Y1), null);
                    LineTo(dc, X(l.X2), Y(l.Y2));
                    SelectObject(dc, old);
                    DeleteObject(pen);
                    break;
                }
                case DlPath p: PaintPath(dc, p, X, Y, scale); break;
                case DlGlyphs g: PaintGlyphs(dc, dl, g, scale, sy, ox, oy); break;
                case DlImage i: PaintImage(dc, i, X, Y); break;
                case DlClipPush c: SaveDC(dc); IntersectClipRect(dc, X(c.X), Y(c.Y), X(c.X + c.W), Y(c.Y + c.H)); break;
                case DlClipPop: RestoreDC(dc, -1); break;
            }
        RestoreDC(dc, saved);
    }

    static int PenStyle(byte kind) => kind switch { 1 => PS_DASH, 2 => PS_DOT, _ => PS_SOLID };

    /// <summary>Fills (and strokes, with the selected pen) a PolyDraw path with a solid brush.</summary>
    static void Fill(nint dc, POINT[] pts, byte[] types, uint color, bool stroke, bool evenOdd = false)
    {
        if (pts.Length == 0) return;
        var brush = CreateSolidBrush(color);
        var old = SelectObject(dc, brush);
        SetPolyFillMode(dc, evenOdd ? ALTERNATE : WINDING);
        BeginPath(dc);
        fixed (POINT* p = pts) fixed (byte* t = types) PolyDraw(dc, p, t, pts.Length);
        EndPath(dc);
        if (stroke) StrokeAndFillPath(dc); else FillPath(dc);
        SelectObject(dc, old);
        DeleteObject(brush);
    }

    static void PaintPath(nint dc, DlPath p, Func<double, int> X, Func<double, int> Y, double scale)
    {
        var pts = new List<POINT>();
        var types = new List<byte>();
        foreach (var c in p.Commands)
        {
            var a = c.Args;
            switch (c.Op)
            {
                case DlPathOp.MoveTo when a.Length >= 2: pts.Add(new() { x = X(a[0]), y = Y(a[1]) }); types.Add(PT_MOVETO); break;
                case DlPathOp.LineTo when a.Length >= 2: pts.Add(new() { x = X(a[0]), y = Y(a[1]) }); types.Add(PT_LINETO); break;
                case DlPathOp.QuadTo when a.Length >= 4 && pts.Count > 0:
                {
                    var (c0, q, e) = (pts[^1], new POINT { x = X(a[0]), y = Y(a[1]) }, new POINT { x = X(a[2]), y = Y(a[3]) });
                    pts.Add(new() { x = c0.x + 2 * (q.x - c0.x) / 3, y = c0.y + 2 * (q.y - c0.y) / 3 });
                    pts.Add(new() { x = e.x + 2 * (q.x - e.x) / 3, y = e.y + 2 * (q.y - e.y) / 3 });
                    pts.Add(e);
                    types.AddRange([PT_BEZIERTO, PT_BEZIERTO, PT_BEZIERTO]);
                    break;
                }
                case DlPathOp.CurveTo when a.Length >= 6:
                    for (int k = 0; k < 6; k += 2) { pts.Add(new() { x = X(a[k]), y = Y(a[k + 1]) }); types.Add(PT_BEZIERTO); }
                    break;
                case DlPathOp.Close when types.Count > 0: types[^1] |= PT_CLOSEFIGURE; break;
            }
        }
        if (!p.HasStroke) { Fill(dc, [.. pts], [.. types], p.Fill, false, p.EvenOdd); return; }
        var pen = CreatePen(PenStyle(p.StrokeKind), Math.Max(1, (int)Math.Round(p.StrokeWidth * scale)), p.StrokeColor);
        var old = SelectObject(dc, pen);
        Fill(dc, [.. pts], [.. types], p.Fill, true, p.EvenOdd);
        SelectObject(dc, old);
        DeleteObject(pen);
    }

    void PaintGlyphs(nint dc, DisplayList dl, DlGlyphs g, double scale, double sy, double ox, double oy)
    {
        var font = g.Font < dl.Fonts.Count ? dl.Fonts[(int)g.Font] : new DlFont(0, "", "");
        float px = (float)(g.Size * sy);
        if (fonts.Office.Map(font.Face, px) is { } map)
        {
            var pts = new List<POINT>();
            var types = new List<byte>();
            foreach (var gl in g.Glyphs)
            {
                if (fonts.Office.Get(font.Face, gl.Id, px, map) is not { } outline) { pts.Clear(); break; }
                double gx = ox + gl.X * scale, gy = oy + (gl.Y + g.BoxDy) * sy, k = g.Size * scale / outline.Upem;
                for (int i = 0; i < outline.Points.Length; i++)
                {
                    var pt = outline.Points[i];
                    pts.Add(new() { x = (int)Math.Round(gx + pt.X * k), y = (int)Math.Round(gy - pt.Y) });
                    var t = outline.Types[i];
                    types.Add((byte)(((t & 7) switch { 0 => PT_MOVETO, 1 => PT_LINETO, _ => PT_BEZIERTO }) | ((t & 0x80) != 0 ? PT_CLOSEFIGURE : 0)));
                }
            }
            if (pts.Count > 0 || g.Glyphs.Length == 0) { Fill(dc, [.. pts], [.. types], g.Color, false); return; }
        }
        var old = SelectObject(dc, fonts.Get(font.Face, font.Family, Math.Max(1, (int)Math.Round(px))));
        SetTextColor(dc, g.Color);
        SetBkMode(dc, TRANSPARENT);
        SetTextAlign(dc, TA_BASELINE);
        foreach (var gl in g.Glyphs)
            if (gl.Ch != 0)
                ExtTextOutW(dc, (int)Math.Round(ox + gl.X * scale), (int)Math.Round(oy + (gl.Y + g.BoxDy) * sy), 0, null,
                    char.ConvertFromUtf32((int)gl.Ch), (uint)char.ConvertFromUtf32((int)gl.Ch).Length, null);
        SelectObject(dc, old);
    }

    void PaintImage(nint dc, DlImage i, Func<double, int> X, Func<double, int> Y)
    {
        if (images.Get(i.BinId, i.Effect) is not { } img) return;
        // premultiplied pixels in a memory DC, blended by their alpha so that transparent parts keep the page
        using var src = new PageBitmap(img.Width, img.Height);
        using (var bmp = new Bitmap(src.Width, src.Height, src.Stride, PixelFormat.Format32bppPArgb, (nint)src.Bits))
        using (var g = Graphics.FromImage(bmp)) g.DrawImage(img, 0, 0, img.Width, img.Height);
        int x0 = X(i.X), y0 = Y(i.Y);
        GdiAlphaBlend(dc, x0, y0, X(i.X + i.W) - x0, Y(i.Y + i.H) - y0, src.Dc, 0, 0, src.Width, src.Height,
            new BLENDFUNCTION { BlendOp = AC_SRC_OVER, SourceConstantAlpha = 255, AlphaFormat = AC_SRC_ALPHA });
    }
}
