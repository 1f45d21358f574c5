/*
 * Checks the format table and file routing: lookup by extension, native-file detection, and DOCX
 * detection from zip contents or an encrypted container. It also checks images, page numbering,
 * mail-merge sources and dialog tables. GIF frames are built from RGBA bytes, and a seal is drawn
 * as a PNG; both are decoded again with System.Drawing to check size, frame count and pixel
 * colours. Page numbers are formatted in several numbering styles. Mail-merge sources and
 * recipient bodies come from CSV, and some static dialog tables are read.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using XHwp.Core;

namespace XHwp.Tests;

/// <summary>Formats, routing, GIF, seal, dialog tables and mail-merge sources, through the engine stand-in.</summary>
public class FormatTests
{
    [Fact]
    public void FormatTableFindsByExtension()
    {
        // Lookup by extension ignores case. "png" is found only when a write target is requested.
        Assert.Equal("csv", CoreConvert.ForExtension("/data/book.CSV")!.Format);
        Assert.Null(CoreConvert.ForExtension("page.png"));
        Assert.Equal("png", CoreConvert.ForExtension("page.png", write: true)!.Format);
        Assert.NotEmpty(CoreConvert.DocReadCodesJson());
        Assert.NotEmpty(CoreView.OpenMessages());
    }

    [Fact]
    public void NativeIsHwpOrHwpxButNotTheOldBinary()
    {
        var dir = Directory.CreateTempSubdirectory("xhwp").FullName;
        var old = Path.Combine(dir, "old.hwp");
        // A file that starts with the old binary signature is not native. A plain-text file named
        // .hwpx is native, and a .docx path that does not exist is not.
        File.WriteAllBytes(old, [.. "HWP Document File"u8, 0, 0, 0]);
        var plain = Path.Combine(dir, "new.hwpx");
        File.WriteAllBytes(plain, EngineTests.Text("본문"));
        Assert.False(CoreConvert.IsNative(old));
        Assert.True(CoreConvert.IsNative(plain));
        Assert.False(CoreConvert.IsNative(Path.Combine(dir, "a.docx")));
    }

    [Fact]
    public void DocxIsRoutedToTheWordSession()
    {
        var ms = new MemoryStream();
        // The archive is opened with leaveOpen set, so the stream stays usable after disposing the
        // archive writes the zip's central directory; one word/document.xml entry is enough for
        // IsDocx.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(zip.CreateEntry("word/document.xml").Open())) w.Write("<w:document/>");
        Assert.True(CoreWordSession.IsDocx(ms.ToArray(), "a.docx"));
        Assert.False(CoreWordSession.IsDocx("%PDF-1.4\n"u8, "a.pdf"));
        // The compound-file signature followed by the UTF-16 name "EncryptedPackage" counts as
        // DOCX only when the extension is .docx.
        byte[] encrypted = [0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1, .. Encoding.Unicode.GetBytes("EncryptedPackage")];
        Assert.True(CoreWordSession.IsDocx(encrypted, "secret.docx"));
        Assert.False(CoreWordSession.IsDocx(encrypted, "secret.xlsx"));
        Assert.Equal("pdf", (string)CoreView.Route("%PDF-1.4\n"u8, "a.pdf")["format"]!);
    }

    [Fact]
    public void GifOfTwoFramesReadsBack()
    {
        using var gif = new CoreGif(3, 2, looped: true, transparent: false);
        // A 3×2 frame is 6 pixels × 4 RGBA bytes = 24 bytes. A 20-byte frame does not match, so
        // Add refuses it, leaving 2 frames.
        var red = Enumerable.Range(0, 6).SelectMany(_ => new byte[] { 255, 0, 0, 255 }).ToArray();
        Assert.True(gif.Add(red, 10));
        Assert.True(gif.Add(new byte[24], 10));
        Assert.False(gif.Add(new byte[20], 10));
        Assert.Equal(2, gif.Frames);
        using var image = Image.FromStream(new MemoryStream(gif.Finish()));
        Assert.Equal(ImageFormat.Gif, image.RawFormat);
        Assert.Equal((3, 2), (image.Width, image.Height));
        Assert.Equal(2, image.GetFrameCount(FrameDimension.Time));
        Assert.Equal(Color.FromArgb(255, 255, 0, 0).ToArgb(), ((Bitmap)image).GetPixel(1, 1).ToArgb());
    }

    [Fact]
    public void SealIsAPngOfItsSize()
    {
        using var fonts = new CoreFonts();
        // Size 90 gives a 90×90 PNG whose top-centre pixel (45, 1) is the requested blue. Text
        // made only of a space throws InvalidDataException.
        using var image = Image.FromStream(new MemoryStream(CoreSeal.Png(fonts, new JsonObject { ["text"] = "홍길동인", ["size"] = 90, ["color"] = "#0000FF" })));
        Assert.Equal(ImageFormat.Png, image.RawFormat);
        Assert.Equal((90, 90), (image.Width, image.Height));
        Assert.Equal(Color.Blue.ToArgb(), ((Bitmap)image).GetPixel(45, 1).ToArgb());
        Assert.Throws<InvalidDataException>(() => CoreSeal.Png(fonts, new JsonObject { ["text"] = " " }));
    }

    [Fact]
    public void PageNumbersInTheirNumbering()
    {
        // Style 2 gives upper-case Roman numerals wrapped in the given '-' marks, style 3
        // lower-case Roman, style 1 circled digits, and style 8 a Hangul sequence letter in
        // parentheses.
        Assert.Equal("-XIV-", CoreConvert.PageNumberText(14, 2, '-', '-', 0));
        Assert.Equal("iv", CoreConvert.PageNumberText(4, 3, 0, 0, 0));
        Assert.Equal("③", CoreConvert.PageNumberText(3, 1, 0, 0, 0));
        Assert.Equal("(다)", CoreConvert.PageNumberText(3, 8, '(', ')', 0));
    }

    [Fact]
    public void MailMergeSourceAndRecipients()
    {
        // A quoted field keeps its comma, so record 1's first value is "이, 박".
        var csv = "이름,주소\n김,서울\n\"이, 박\",부산\n"u8;
        var source = CoreWordMerge.FromCsv(csv);
        Assert.Equal(["이름", "주소"], source["Columns"]!.AsArray().Select(c => (string)c!));
        Assert.Equal("이, 박", (string)source["Records"]![1]![0]!);
        // Excluded lists the indices of unticked records, and Sort is set only when a column name
        // is given.
        var body = CoreWordMerge.Recipients(source, [true, false], "주소");
        Assert.Equal([1], body["Excluded"]!.AsArray().Select(x => (int)x!));
        Assert.Equal("주소", (string)body["Sort"]!);
        Assert.Null(CoreWordMerge.Recipients(source, [true, true], "")["Sort"]);

        // A header with no records throws ArgumentException, and so do bytes that cannot be read.
        Assert.Throws<ArgumentException>(() => CoreWordMerge.FromCsv("이름,주소\n"u8));
        Assert.Throws<ArgumentException>(() => CoreWordMerge.FromCsv(new byte[] { 0xFF, 0xFE, 0 }));
        // An "xls" source given two bytes yields JSON that contains an error.
        Assert.Contains("error", CoreDialogData.MailMergeSource("a"u8, "xls").ToJsonString());
    }

    [Fact]
    public void DialogTables()
    {
        Assert.NotEmpty(CoreDialogData.PrivacyKinds());
        Assert.Contains("page", CoreDialogData.XrefContents("headings").Select(x => (string)x!));
        // SetRomanUser returns the number of pairs it took, here 2.
        Assert.Equal(2, CoreDialogData.SetRomanUser(new JsonArray(new JsonObject { ["from"] = "김", ["to"] = "Gim" }, new JsonObject { ["from"] = "이", ["to"] = "Yi" })));
        Assert.Equal("200자 원고지", (string)CoreManuscript.Items[0]!["name"]!);
    }
}
