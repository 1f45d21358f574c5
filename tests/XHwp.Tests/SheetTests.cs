/*
 * Tests for the spreadsheet engine: each test opens a workbook through CoreSheet, usually from CSV
 * bytes, queries or edits it, then checks the exported form (XLSX zip, CSV bytes, PDF, SVG) or a
 * JSON answer. Every test creates its own CoreFonts and disposes it with the sheet, so no workbook
 * state is shared between tests. The one exception is the static VbaMsgBox and VbaInputBox hooks,
 * which stay set after the last test assigns them.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using XHwp.Core;

namespace XHwp.Tests;

/// <summary>Spreadsheets through the engine stand-in.</summary>
public class SheetTests
{
    /// <summary>
    /// Eight raw bytes passed to AddPicture as picture data.
    /// </summary>
    static readonly byte[] Png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10];

    [Fact]
    public void WorkbookReadsCellsMovesAPictureAndWritesXlsx()
    {
        using var fonts = new CoreFonts();
        using var sheet = CoreSheet.Open("이름,점수\n김,90\n이,85\n"u8, "성적.csv", fonts);
        // Row 1, column 1 is the first data row below the header, so "90" is read back typed as a
        // number rather than text.
        Assert.Equal(("90", "number"), ((string)sheet.CellInfo(1, 1)["value"]!, (string)sheet.CellInfo(1, 1)["type"]!));
        Assert.Equal((3u, 2u), sheet.Extent());
        // The test hits the centre of the rectangle of cell (2, 1), so Hit should map that point
        // back to the same cell.
        var (x, y, w, h) = sheet.CellRect(2, 1)!.Value;
        var hit = sheet.Hit(x + w / 2, y + h / 2);
        Assert.Equal((2, 1), ((int)hit["row"]!, (int)hit["col"]!));

        int pic = sheet.AddPicture(Png, 0, 3);
        Assert.Equal(0, pic);
        // The target x is two 4800-wide columns plus 100, and y is one 1500-high row.
        Assert.True((bool)sheet.MoveShape(pic, 2 * 4800 + 100, 1500, 4 * 4800, 3 * 1500)["ok"]!);
        var moved = sheet.Call(new JsonObject { ["op"] = "objects" })![0]!;
        // With those numbers the anchor comes out as column 2 with offset 100 scaled by 127 to
        // 12700, then row 1 with offset 0.
        Assert.Equal([2L, 100 * 127L, 1L, 0L], moved["from"]!.AsArray().Select(v => (long)v!));

        using var zip = new ZipArchive(new MemoryStream(sheet.Xlsx()));
        var part = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open());
        Assert.Equal("http://schemas.microsoft.com/office/spreadsheetml/2009/9/ac", (string?)part.Root!.Attribute(XNamespace.Xmlns + "x14ac"));
        // The last <v> element in the sheet part holds the final cell written, "85".
        Assert.Equal("85", part.Descendants().Last(e => e.Name.LocalName == "v").Value);
    }

    [Fact]
    public void CsvWithTabAndBom()
    {
        using var fonts = new CoreFonts();
        using var sheet = CoreSheet.Open("a,\"b,c\"\n1,2\n"u8, "t.csv", fonts);
        // The quoted field "b,c" is read as one cell, so it is written back unquoted when tab is
        // the separator. Each row ends with CRLF.
        var bytes = sheet.Csv((byte)'\t', bom: true, cp949: false);
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
        Assert.Equal("a\tb,c\r\n1\t2\r\n", Encoding.UTF8.GetString(bytes[3..]));
        // Only the first two bytes of the CP949 output for a one-character cell are compared.
        Assert.Equal(new byte[] { 0xB0, 0xA1 }, CoreSheet.Open("가\n"u8, "k.csv", fonts).Csv((byte)',', false, cp949: true)[..2]);
    }

    [Fact]
    public void LockedWorkbookOpensOnlyWithItsPassword()
    {
        using var fonts = new CoreFonts();
        using var sheet = CoreSheet.Open("비밀,1\n"u8, "s.csv", fonts);
        Assert.True((bool)sheet.SetPassword("pw")["has"]!);
        var locked = sheet.Xlsx();
        // NeedsPassword tells locked XLSX bytes apart from plain CSV bytes without any password.
        Assert.True(CoreSheet.NeedsPassword(locked));
        Assert.False(CoreSheet.NeedsPassword("a,b\n"u8));
        // Opening the locked workbook with no password or with a wrong one both fail with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => CoreSheet.Open(locked, "s.xlsx", fonts));
        Assert.Throws<InvalidDataException>(() => CoreSheet.Open(locked, "s.xlsx", fonts, "nope"));
        using var back = CoreSheet.Open(locked, "s.xlsx", fonts, "pw");
        Assert.Equal("비밀", (string)back.CellInfo(0, 0)["value"]!);
    }

    [Fact]
    public void LayoutRulerClampsADraggedMargin()
    {
        using var fonts = new CoreFonts();
        using var sheet = CoreSheet.NewBlank(fonts);
        var ruler = sheet.LayoutRuler(60, 2);
        Assert.Equal((1, 2), (ruler.Page, ruler.Count));
        Assert.Equal(48, ruler.Row0);
        var dragged = ruler.Dragged(0, 59000)!;
        // The margin dragged to 59000 is clamped, giving (59528 − 5040 − 3600) / 7200 = 7.067…,
        // floored to two decimals as 7.06.
        Assert.Equal(Math.Floor((59528 - 5040 - 3600) / 7200.0 * 100) / 100, dragged[0]);
        // Dragging to 5040 and dragging a margin index of 4 both return null.
        Assert.Null(ruler.Dragged(0, 5040));
        Assert.Null(ruler.Dragged(4, 100));
        // A margins array of three entries is rejected, and so is one of six entries combined with
        // a zero scale.
        Assert.Null(SheetPageRuler.Parse(JsonNode.Parse("""{"paper":[1,2],"margins":[1,2,3],"origin":[0,0],"scale":1}""")));
        Assert.Null(SheetPageRuler.Parse(JsonNode.Parse("""{"paper":[1,2],"margins":[1,2,3,4,5,6],"origin":[0,0],"scale":0}""")));
    }

    [Fact]
    public void AlignBoxesByTheirBounds()
    {
        (int, double, double, double, double)[] boxes = [(0, 0, 0, 10, 10), (1, 20, 5, 40, 25), (2, 50, 0, 60, 30)];
        Assert.All(CoreSheet.AlignBoxes(boxes, "left"), b => Assert.Equal(0, b.Left));
        // Centres are aligned at 15. Box 0 (height 10) moves to top 10, box 1 (height 20) keeps
        // top 5, and box 2 (height 30) stays at 0.
        Assert.Equal([10, 5, 0], CoreSheet.AlignBoxes(boxes, "middle").Select(b => b.Top));
        // The span is 0–60 and the widths total 40, leaving two gaps of 10. The middle box
        // therefore moves to left 20.
        Assert.Equal([0, 20, 50], CoreSheet.AlignBoxes([boxes[0], (1, 30, 5, 50, 25), boxes[2]], "hdist").Select(b => b.Left));
        // Alignment with a single box, or distribution with only two boxes, yields no moves.
        Assert.Empty(CoreSheet.AlignBoxes([boxes[0]], "left"));
        Assert.Empty(CoreSheet.AlignBoxes([boxes[0], boxes[1]], "vdist"));
    }

    [Fact]
    public void BytesCallsAndVbaBoxes()
    {
        var rows = CoreSheet.GlobalCallBytes(new JsonObject { ["op"] = "csv_rows" }, "a,b\n1,2\n"u8, bytesAnswer: false);
        Assert.Equal("2", (string)rows.Json["rows"]![1]![1]!);
        // An unknown op answers with ok set to false instead of throwing.
        Assert.False((bool)CoreSheet.GlobalCallBytes(new JsonObject { ["op"] = "nope" }, [], false).Json["ok"]!);

        using var fonts = new CoreFonts();
        using var sheet = CoreSheet.Open("x,y\n"u8, "v.csv", fonts);
        Assert.StartsWith("<svg", sheet.CallBytes(new JsonObject { ["op"] = "range_svg", ["r"] = new JsonArray(0, 0, 0, 1) }, [], false).Svg);

        // These are static hooks that the vba_msgbox and vba_inputbox ops call. The message box
        // answers 6 only for this exact prompt with buttons set to 4.
        CoreSheet.VbaMsgBox = (prompt, buttons, title) => prompt == "계속?" && buttons == 4 ? 6 : 0;
        CoreSheet.VbaInputBox = (prompt, title, def) => def + "!";
        Assert.Equal(6, (int)sheet.Call(new JsonObject { ["op"] = "vba_msgbox", ["prompt"] = "계속?", ["buttons"] = 4 })!["result"]!);
        Assert.Equal("기본!", (string)sheet.Call(new JsonObject { ["op"] = "vba_inputbox", ["default"] = "기본" })!["result"]!);
        // Column 1 holds "y" and has no phonetic text, so its plain value comes back.
        Assert.Equal("y", sheet.Phonetic(0, 1));
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(sheet.Pdf()[..5]));
    }
}
