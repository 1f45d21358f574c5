using System.Text;
using XHwp.Core;

namespace XHwp.Tests;

/// <summary>PDF documents through the engine stand-in.</summary>
public class PdfTests
{
    /// <summary>Two pages, each with one line of text, as a hand-made PDF.</summary>
    static string Stream(int id, string content) => $"{id} 0 obj << /Length {content.Length} >>\nstream\n{content}\nendstream endobj\n";

    static byte[] TwoPages(string trailer = "") => Encoding.Latin1.GetBytes(
        "%PDF-1.4\n1 0 obj << /Type /Catalog /Pages 2 0 R /Outlines 7 0 R >> endobj\n" +
        "2 0 obj << /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 /MediaBox [0 0 200 100] >> endobj\n" +
        "3 0 obj << /Type /Page /Parent 2 0 R /Contents 5 0 R /Annots [9 0 R] >> endobj\n" +
        "7 0 obj << /Type /Outlines /First 8 0 R >> endobj\n8 0 obj << /Title (Part two) /Dest [4 0 R /Fit] >> endobj\n" +
        "9 0 obj << /Type /Annot /Subtype /Link /Rect [10 10 60 30] /A << /S /URI /URI (https://example.com/) >> >> endobj\n" +
        "4 0 obj << /Type /Page /Parent 2 0 R /Rotate 90 /Contents 6 0 R >> endobj\n" +
        Stream(5, "BT /F1 10 Tf 20 50 Td (Hello World) Tj ET") + Stream(6, "BT /F1 10 Tf 20 30 Td [(Second) -250 (!)] TJ ET") +
        $"trailer << /Root 1 0 R {trailer}>>\n%%EOF\n");

    [Fact]
    public void OpenReadRenderInsertAndExtract()
    {
        using var pdf = CorePdf.Open(TwoPages());
        var info = pdf.Info();
        Assert.Equal((2, true), ((int)info["pageCount"]!, (bool)info["hasText"]!));
        Assert.Equal((200f, 100f, 90), pdf.PageSize(1));
        Assert.Equal("Second!", (string)pdf.Text(1)["text"]!);
        var hit = Assert.Single(pdf.Find(0, "world", matchCase: false, wholeWord: true));
        Assert.Equal(20 + 6 * 5, (double)hit!["x"]!);
        Assert.Empty(pdf.Find(0, "world", matchCase: true, wholeWord: false));
        Assert.Equal(("Part two", 1), ((string)pdf.Outline()[0]!["title"]!, (int)pdf.Outline()[0]!["page"]!));
        Assert.Equal(("https://example.com/", 50.0), ((string)pdf.Links(0)["links"]![0]!["uri"]!, (double)pdf.Links(0)["links"]![0]!["w"]!));

        var px = pdf.Render(0, 2)!;
        Assert.Equal((400, 200), (px.Width, px.Height));
        int At(int x, int y) => px.Bgra[(y * px.Width + x) * 4];
        Assert.Equal(32, At(50, (100 - 53) * 2)); // the run from (20, 50), 10 points high, is dark
        Assert.Equal(255, At(5, 5));

        Assert.Equal(2, (int)pdf.InsertFile(2, pdf.Current(), null, null)["inserted"]!);
        using var four = CorePdf.Open(pdf.Save());
        Assert.Equal(4, four.PageCount);
        Assert.Equal("Second!", (string)four.Text(3)["text"]!);
        using var one = CorePdf.Open(four.Extract([1]));
        Assert.Equal(1, one.PageCount);
        Assert.Equal(90, one.PageSize(0)!.Value.Rotation);
    }

    [Fact]
    public void WhatCannotBeOpenedOrDoneFails()
    {
        Assert.Throws<PdfOpenException>(() => CorePdf.Open("not a pdf"u8));
        var locked = Assert.Throws<PdfOpenException>(() => CorePdf.Open(TwoPages("/Encrypt 9 0 R ")));
        Assert.Contains("암호", locked.Reason);
        using var pdf = CorePdf.Open(TwoPages());
        Assert.Throws<InvalidDataException>(() => pdf.Extract([5]));
        Assert.False((bool)pdf.Call(new() { ["op"] = "shuffle" })["ok"]!);
        Assert.Equal(180, (int)pdf.Call(new() { ["op"] = "rotate", ["page"] = 1, ["angle"] = 90 })["rotation"]!);
        Assert.Equal(1, (int)pdf.Call(new() { ["op"] = "delete", ["pages"] = new System.Text.Json.Nodes.JsonArray(0) })["pageCount"]!);
    }

    [Fact]
    public void ImportedPdfOpensInTheEditor()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(CorePdf.ImportHwpx(TwoPages(), fonts, null), fonts);
        Assert.Equal(["Hello World", "Second!"], new[] { ed.ParagraphText(Pos.Body(0, 0))!, ed.ParagraphText(Pos.Body(1, 0))! });
        Assert.Throws<InvalidDataException>(() => CorePdf.Import("x"u8, fonts, null, image: true));
    }

    [Fact]
    public void FontsAreSetUpOnce()
    {
        var root = Directory.CreateTempSubdirectory("xhwp").FullName;
        Assert.StartsWith(root, CorePdf.SetupFonts(root));
        Assert.Equal("", CorePdf.SetupFonts(root));
    }
}
