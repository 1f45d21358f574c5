/*
 * Prints pages of a DisplayList directly to a Windows printer through GDI, and also lists the
 * installed printers and the default one. Print reads the printer's default DEVMODE bytes through
 * DevMode and writes orientation and paper into them with Apply. It then creates a printer DC, and
 * for each copy and each group from Sheets it draws one physical sheet with DrawSheet. DrawSheet
 * places the group's pages in the Grid cells and paints each through PageRenderer.Paint, with an
 * optional watermark drawn before or after it. The one DEVMODE buffer is reused for the whole job:
 * when a later sheet needs a different paper size, it is rewritten and the DC is reset before that
 * page starts. Page sizes from paperHu are treated as 1/7200 inch throughout.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using XHwp.Core;

namespace XHwp.Render;

/// <summary>
/// GDI 직접 인쇄. 프린터 목록과 기본 프린터, DEVMODE의 용지·방향 설정,
/// 한 용지에 여러 쪽을 싣는 n-up 배치와 워터마크를 맡는다.
/// </summary>
public static class GdiPrint
{
    /// <summary>
    /// Byte offset of the DM_* fields mask inside the DEVMODE buffer; the short fields that Apply
    /// writes follow it at 2-byte steps.
    /// </summary>
    private static readonly int OffFields = 72;
    private static readonly int OffOrientation = OffFields + 4;
    private static readonly int OffPaperSize = OffFields + 6;
    private static readonly int OffPaperLength = OffFields + 8;
    private static readonly int OffPaperWidth = OffFields + 10;

    /// <summary>
    /// Sequential Unicode layout so that StartDocW can read it through a pointer; cbSize must hold
    /// its own size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFOW
    {
        public int cbSize;
        public unsafe char* lpszDocName;
        public unsafe char* lpszOutput;
        public unsafe char* lpszDatatype;
        public uint fwType;
    }

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern unsafe nint CreateDCW(string driver, string device, string? output, byte* devmode);
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern unsafe nint ResetDCW(nint dc, byte* devmode);
    [DllImport("gdi32.dll")] private static extern unsafe int StartDocW(nint dc, DOCINFOW* di);
    [DllImport("gdi32.dll")] private static extern int StartPage(nint dc);
    [DllImport("gdi32.dll")] private static extern int EndPage(nint dc);
    [DllImport("gdi32.dll")] private static extern int EndDoc(nint dc);
    [DllImport("gdi32.dll")] private static extern int AbortDoc(nint dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(nint dc, int index);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    private static extern unsafe bool GetDefaultPrinterW(char* buf, ref int len);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinterW(string name, out nint h, nint defaults);
    [DllImport("winspool.drv")] private static extern bool ClosePrinter(nint h);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    private static extern unsafe int DocumentPropertiesW(nint hwnd, nint h, string name, byte* outDm, byte* inDm, int mode);

    /// <summary>가용 프린터. 설치된 프린터를 이름순으로 돌려준다.</summary>
    public static IReadOnlyList<string> Printers()
    {
        // An enumeration failure gives an empty list instead of an exception, so callers can
        // always show a list.
        try { return PrinterSettings.InstalledPrinters.Cast<string>().OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList(); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    public static unsafe string? DefaultPrinter()
    {
        int len = 0;
        // The first call passes no buffer, only to learn the length needed, counting the
        // terminating null.
        GetDefaultPrinterW(null, ref len);
        if (len == 0) return null;
        // new string(char*) reads up to that terminating null.
        fixed (char* p = new char[len])
            return GetDefaultPrinterW(p, ref len) ? new string(p) : null;
    }

    /// <summary>
    /// Returns the printer's default DEVMODE as a byte array that Apply can patch; the printer
    /// handle is closed even when reading fails.
    /// </summary>
    private static unsafe byte[] DevMode(string printer)
    {
        if (!OpenPrinterW(printer, out nint h, 0)) throw new InvalidOperationException("프린터를 열 수 없습니다: " + printer);
        try
        {
            // With no buffers, DocumentPropertiesW returns the full size, private driver data
            // included, so the array holds the whole structure.
            int size = DocumentPropertiesW(0, h, printer, null, null, 0); // mode 0 → 필요한 크기
            if (size <= 0) throw new InvalidOperationException("프린터 설정을 읽을 수 없습니다.");
            byte[] dm = new byte[size];
            fixed (byte* p = dm)
                if (DocumentPropertiesW(0, h, printer, p, null, 2) < 0) // DM_OUT_BUFFER → 기본값 채움
                    throw new InvalidOperationException("프린터 설정을 읽을 수 없습니다.");
            return dm;
        }
        finally { ClosePrinter(h); }
    }

    // ── 파폭(PaperSize) ───────────────────────────────────────────
    // 크기는 0.1mm 단위로 비교한다. 알려진 규격이 아니면 길이·폭을 직접 적는다.
    private static void Apply(byte[] dm, (int W, int H) sheet)
    {
        // A square sheet counts as portrait. The short and long sides are compared against the
        // portrait sizes in the table below.
        bool port = sheet.W <= sheet.H;
        int shortSide = Math.Min(sheet.W, sheet.H), longSide = Math.Max(sheet.W, sheet.H);
        // Converts 1/7200 inch to 0.1 mm (254 tenths per inch); for example, an A4 width of 59528
        // gives 59528/7200*254 ≈ 2100.
        int wMm = (int)Math.Round(shortSide / 7200.0 * 254), hMm = (int)Math.Round(longSide / 7200.0 * 254);
        // The first match wins; with no match, size 0 makes the driver use the explicit length and
        // width written below.
        short size = Near(wMm, 2100) && Near(hMm, 2970) ? (short)9 :   // DMPAPER_A4
            Near(wMm, 2970) && Near(hMm, 4200) ? (short)8 :            // DMPAPER_A3
            Near(wMm, 1820) && Near(hMm, 2570) ? (short)13 :           // DMPAPER_B5
            Near(wMm, 2570) && Near(hMm, 3640) ? (short)12 :           // DMPAPER_B4
            Near(wMm, 2159) && Near(hMm, 2794) ? (short)1 :            // DMPAPER_LETTER
            Near(wMm, 2159) && Near(hMm, 3556) ? (short)5 :            // DMPAPER_LEGAL
            Near(wMm, 1480) && Near(hMm, 2100) ? (short)11 : (short)0; // DMPAPER_A5, 0 = 길이·폭 직접 지정
        // Existing field bits are kept, and orientation and paper size are marked valid on top of
        // them.
        uint fields = BitConverter.ToUInt32(dm, OffFields) | 1u | 2u; // DM_ORIENTATION | DM_PAPERSIZE
        BitConverter.GetBytes((short)(port ? 1 : 2)).CopyTo(dm, OffOrientation); // DMORIENT_PORTRAIT / DMORIENT_LANDSCAPE
        BitConverter.GetBytes(size).CopyTo(dm, OffPaperSize);
        if (size == 0)
        {
            fields |= 4u; // DM_PAPERLENGTH
            fields |= 8u; // DM_PAPERWIDTH
            // Length and width are written as the long and short sides in 0.1 mm; they are needed
            // only when no known size matched.
            BitConverter.GetBytes((short)hMm).CopyTo(dm, OffPaperLength);
            BitConverter.GetBytes((short)wMm).CopyTo(dm, OffPaperWidth);
        }
        BitConverter.GetBytes(fields).CopyTo(dm, OffFields);
    }

    /// <summary>
    /// Tolerance of 20 tenths, which is 2 mm, so sizes rounded from 1/7200-inch units still match
    /// their format.
    /// </summary>
    private static bool Near(int a, int b) => Math.Abs(a - b) <= 20;

    // ── 인쇄 ──────────────────────────────────────────────────────

    public sealed record Watermark(string Text, string Font, double SizePt, uint Rgb, double AngleDeg, double Opacity, bool Behind);

    /// <summary>
    /// ScaleX and ScaleY are applied only when PerSheet is 1; in n-up, each page is fitted to its
    /// cell instead.
    /// </summary>
    public sealed record Job(string Printer, string Title, IReadOnlyList<int> Pages, int Copies = 1, int PerSheet = 1,
                             string? OutputFile = null, Watermark? Mark = null, double ScaleX = 1, double ScaleY = 1);

    /// <summary>n-up 모눈: 열 수, 행 수, 용지를 가로로 쓰는지.</summary>
    public static (int Cols, int Rows, bool Land) Grid(int n) => n switch
    {
        2 => (2, 1, true),   // 가로 두 장
        3 => (3, 1, true),   // 가로 세 장
        4 => (2, 2, false),  // 두 장×두 단 = 4장
        6 => (3, 2, true),   // 세 장씩 두 줄 = 6장
        8 => (4, 2, true),   // 가로 네 장씩 두 줄 = 8장
        9 => (3, 3, false),  // 가로 세 장씩 세 줄 = 9장
        16 => (4, 4, false), // 가로 네 장씩 네 줄 = 16장
        _ => (1, 1, false),
    };

    /// <summary>논리 쪽 순서를 N매 이하 쇄로 나눈다. 쇄 안에서는 가로순</summary>
    public static List<int[]> Sheets(Job job) => job.Pages.Chunk(Math.Max(1, job.PerSheet)).ToList();

    /// <summary>n-up 배치가 가로 용지를 쓰면 용지의 가로·세로를 맞바꾼다.</summary>
    public static (int W, int H) SheetOf((int W, int H) paper, int perSheet)
        => Grid(perSheet).Land ? (paper.H, paper.W) : paper;

    /// <summary>
    /// 작업을 인쇄한다. 프린터의 DEVMODE에 첫 쇄의 용지를 적용해 DC를 만들고, 부수마다 쇄마다 한 쪽씩
    /// 그린다(용지가 바뀌는 쇄는 DC를 먼저 다시 맞춘다). 실패하면 문서를 취소하고 던진다. DC는 늘 지운다.
    /// </summary>
    public static unsafe void Print(Job job, DisplayList dl, PageRenderer renderer, Func<int, (int W, int H)> paperHu)
    {
        var sheets = Sheets(job);
        // With no pages, nothing is printed and no DC is created.
        if (sheets.Count == 0) return;
        byte[] dm = DevMode(job.Printer);
        // The DC is created for the first sheet's paper; later sheets change it only when their
        // paper differs.
        var paper = SheetOf(paperHu(sheets[0][0]), job.PerSheet);
        Apply(dm, paper);
        nint dc;
        fixed (byte* p = dm) dc = CreateDCW("WINSPOOL", job.Printer, null, p);
        if (dc == 0) throw new InvalidOperationException("프린터 DC를 만들 수 없습니다: " + job.Printer);
        // Stays true only between a successful StartDocW and EndDoc, so the finally block cancels
        // a document that was opened and not finished.
        bool started = false;
        try
        {
            // The fixed blocks pin the strings only while StartDocW runs; a null OutputFile gives
            // a null pointer, so output goes to the printer.
            fixed (char* title = job.Title)
            fixed (char* output = job.OutputFile)
            {
                var di = new DOCINFOW { cbSize = sizeof(DOCINFOW), lpszDocName = title, lpszOutput = output };
                if (StartDocW(dc, &di) <= 0) throw new InvalidOperationException("인쇄를 시작할 수 없습니다.");
            }
            started = true;
            // Copies of 0 or less still print once, and each copy resends every sheet in order.
            for (int copy = 0; copy < Math.Max(1, job.Copies); copy++)
                foreach (var group in sheets)
                {
                    var sheet = SheetOf(paperHu(group[0]), job.PerSheet);
                    // Paper is compared in sheet orientation, so a page changing from portrait to
                    // landscape also resets the DC.
                    if (sheet != paper)
                    {
                        paper = sheet;
                        Apply(dm, paper);
                        // ResetDCW is called between pages, before StartPage, so the new paper
                        // applies to the next page.
                        fixed (byte* p = dm)
                            if (ResetDCW(dc, p) == 0) throw new InvalidOperationException("용지를 바꿀 수 없습니다.");
                    }
                    if (StartPage(dc) <= 0) throw new InvalidOperationException("쪽을 시작할 수 없습니다.");
                    DrawSheet(dc, dl, renderer, paperHu, group, job);
                    if (EndPage(dc) <= 0) throw new InvalidOperationException("쪽을 마칠 수 없습니다.");
                }
            EndDoc(dc);
            started = false;
        }
        finally
        {
            // AbortDoc runs only when StartDocW succeeded and an exception came before EndDoc;
            // DeleteDC always runs.
            if (started) AbortDoc(dc);
            DeleteDC(dc);
        }
    }

    /// <summary>한 쇄 = 용지 한 장에 group의 쪽들을 n-up 모눈으로. 장치 값은 dc에서 읽는다.</summary>
    private static void DrawSheet(nint dc, DisplayList dl, PageRenderer renderer,
                                  Func<int, (int W, int H)> paperHu, int[] group, Job job)
        // LOGPIXELSX, LOGPIXELSY, PHYSICALOFFSETX, PHYSICALOFFSETY, PHYSICALWIDTH, PHYSICALHEIGHT
        => DrawSheet(dc, GetDeviceCaps(dc, 88), GetDeviceCaps(dc, 90), GetDeviceCaps(dc, 112), GetDeviceCaps(dc, 113),
                     GetDeviceCaps(dc, 110), GetDeviceCaps(dc, 111), dl, renderer, paperHu, group, job);

    /// <summary>장치 해상도·오프셋·용지 크기를 직접 받는 판.</summary>
    public static void DrawSheet(nint dc, double dpiX, double dpiY, double offX, double offY, double sheetW, double sheetH,
                                 DisplayList dl, PageRenderer renderer, Func<int, (int W, int H)> paperHu, int[] group, Job job)
    {
        // Grid gives a single cell for unknown counts.
        int perSheet = Math.Max(1, job.PerSheet);
        var (cols, rows, _) = Grid(perSheet);
        // Cells divide the full physical sheet, not only its printable area.
        double cellW = sheetW / cols, cellH = sheetH / rows;
        for (int k = 0; k < group.Length; k++)
        {
            int page = group[k];
            var (w, h) = paperHu(page);
            // Device pixels per 1/7200-inch unit; at 600 dpi this is 600/7200 ≈ 0.0833.
            double uToPx = dpiX / 7200.0, vToPx = dpiY / 7200.0;
            // Fits the page into its cell while keeping its aspect ratio. For example, 2-up A4 at
            // 600 dpi gives a landscape sheet of about 7016×4960 px and cells of 3508×4960; a page
            // of 4960×7016 px gives min(0.707, 0.707) ≈ 0.707.
            double fit = perSheet == 1 ? 1 : Math.Min(cellW / (w * uToPx), cellH / (h * vToPx));
            double scale = uToPx * fit * (perSheet == 1 ? job.ScaleX : 1);
            double scaleY = vToPx * fit * (perSheet == 1 ? job.ScaleY : 1);
            int col = k % cols, row = k / cols;
            // Column and row come from left-to-right order, and the page is centred in its cell.
            // Subtracting the physical offset moves the drawing from the printable-area origin to
            // the paper edge.
            double ox = col * cellW + (cellW - w * scale) / 2.0 - offX;
            double oy = row * cellH + (cellH - h * scaleY) / 2.0 - offY;
            // A single page is not centred; its corner sits at the paper edge.
            if (perSheet == 1) { ox = -offX; oy = -offY; }
            // A watermark marked Behind is drawn before the page content so that the text covers
            // it.
            if (job.Mark is { Behind: true } m) // 본문보다 먼저
                Mark(dc, m, ox, oy, w * scale, h * scaleY, dpiY);
            renderer.Paint(dc, dl, page, scale, ox, oy, scaleY);
            if (job.Mark is { Behind: false } f)
                Mark(dc, f, ox, oy, w * scale, h * scaleY, dpiY);
        }
    }

    /// <summary>
    /// Draws the watermark text centred on the page rectangle, rotated about that centre, with its
    /// own Graphics that is disposed at the end.
    /// </summary>
    private static void Mark(nint dc, Watermark m, double x, double y, double w, double h, double dpi)
    {
        using Graphics g = Graphics.FromHdc(dc);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        // Point size becomes device pixels: 48 pt at 600 dpi gives 400 px.
        using var f = new Font(m.Font, (float)(m.SizePt * dpi / 72.0), FontStyle.Regular, GraphicsUnit.Pixel);
        // Opacity is a percentage; 30 gives alpha (int)76.5 = 76, clamped to between 1 and 255.
        // Rgb is read as 0xRRGGBB.
        using var b = new SolidBrush(Color.FromArgb((int)Math.Clamp(255 * m.Opacity / 100.0, 1, 255), (int)((m.Rgb >> 16) & 0xff), (int)((m.Rgb >> 8) & 0xff), (int)(m.Rgb & 0xff)));
        var size = g.MeasureString(m.Text, f);
        // 쪽의 가운데를 중심으로 돌려 그린다.
        g.TranslateTransform((float)(x + w / 2), (float)(y + h / 2));
        // The angle is negated because GDI+ rotates clockwise on a y-down surface; a positive
        // AngleDeg turns the text counterclockwise.
        g.RotateTransform((float)-m.AngleDeg);
        // The offset of half the measured size puts the text's centre on the rotation point.
        g.DrawString(m.Text, f, b, -size.Width / 2, -size.Height / 2);
    }
}
