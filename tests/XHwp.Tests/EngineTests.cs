/*
 * Provides the helpers other test classes use to build documents and carets. It also tests fonts
 * added from a file, the layout of a small document, reading paragraphs and pages from the editor,
 * the version string, the panic message slot, and how unreadable input is refused. Documents here
 * are UTF-8 text with one paragraph per line.
 */
using System.Text;
using XHwp.Core;
using XHwp.Core.Native;

namespace XHwp.Tests;

/// <summary>Fonts, documents, layout, reading in the editor and diagnostics, through the engine stand-in.</summary>
public class EngineTests
{
    /// <summary>
    /// Joins the paragraphs with newlines, adds a final newline and encodes the result as UTF-8.
    /// For example, Text("a", "b") gives "a\nb\n".
    /// </summary>
    internal static byte[] Text(params string[] paras) => Encoding.UTF8.GetBytes(string.Join("\n", paras) + "\n");

    /// <summary>A caret without a selection at a body position.</summary>
    internal static InputCtx At(uint para, uint off) => new(Pos.Body(para, off), Pos.Body(para, off));

    /// <summary>
    /// Returns a font set with one face added from five in-memory bytes; the caller owns and
    /// disposes it.
    /// </summary>
    internal static CoreFonts FontsWithFace()
    {
        var fonts = new CoreFonts();
        fonts.AddData(new byte[] { 0, 1, 0, 0, 9 });
        return fonts;
    }

    [Fact]
    public void RegisteredFontGivesItsDataAndAnOutline()
    {
        using var fonts = new CoreFonts();
        // A unique file name in the temp folder keeps runs apart. The first face registered gets
        // index 0, and ScanFile lists the file's base name.
        var path = Path.Combine(Path.GetTempPath(), $"Face{Guid.NewGuid():N}.ttf");
        File.WriteAllBytes(path, [0, 1, 0, 0, 42]);
        var face = fonts.AddFile(path);
        Assert.Equal(0u, face);
        Assert.Equal(new byte[] { 0, 1, 0, 0, 42 }, fonts.FaceData(face, out _).ToArray());
        var outline = fonts.GlyphOutline(face, 'A');
        Assert.NotNull(outline);
        // The first value of the outline returned for 'A' is 1000.
        Assert.Equal(1000f, outline![0]);
        Assert.Contains(Path.GetFileNameWithoutExtension(path), CoreFonts.ScanFile(path));
    }

    [Fact]
    public void DocumentLaysOutOnA4()
    {
        using var fonts = new CoreFonts();
        using var doc = CoreDocument.Open(Text("하나", "둘", "셋"));
        using var layout = new CoreLayout(doc, fonts);
        Assert.Equal(1u, doc.SectionCount);
        Assert.Equal(1u, layout.PageCount);
        // One section and one page, with the size (59528, 84188). Asking for page 1 throws
        // ArgumentOutOfRangeException.
        Assert.Equal((59528, 84188), layout.PageSize(0));
        Assert.Throws<ArgumentOutOfRangeException>(() => layout.PageSize(1));
    }

    [Fact]
    public void EditorReadsParagraphsPagesAndMovesToTheEnd()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(Text("첫 문단", "second", "third one"), fonts);
        Assert.Equal(["첫 문단", "second", "third one"], Enumerable.Range(0, 3).Select(i => ed.ParagraphText(Pos.Body((uint)i, 0))));
        Assert.Equal(3u, ed.ParagraphCount(Pos.Body(0, 0)));
        Assert.Equal(1u, ed.PageCount);
        var info = ed.GetPageInfo(0)!.Value;
        Assert.Equal((59528, 84188, 1u), (info.Width, info.Height, info.Number));
        Assert.True(info.Body.X > 0 && info.Body.Y > info.Header.Y);
        // Moving to the document end from (0, 2) lands on paragraph 2 at offset 9, the length of
        // "third one"; NoGoal means no remembered column.
        var end = ed.Move(new XhwpCaret { pos = Pos.Body(0, 2), goal_x = Pos.NoGoal }, Move.DocEnd)!.Value;
        Assert.Equal((2u, 9u), (end.pos.para, end.pos.off));
        // GetPageInfo returns null for a page past the last one instead of throwing.
        Assert.Null(ed.GetPageInfo(1));
    }

    [Fact]
    public void VersionAndPanicRoundTrip()
    {
        Assert.Contains("stand-in", CoreInfo.Version);
        // Debug stores the message, and Take returns it once and then null.
        Assert.True(CorePanic.Debug("boom"));
        Assert.Equal("boom", CorePanic.Take());
        Assert.Null(CorePanic.Take());
    }

    [Fact]
    public void UnreadableDocumentThrowsTheEnginesMessage()
    {
        using var fonts = new CoreFonts();
        // Bytes that cannot be read throw InvalidDataException carrying the engine's message,
        // which contains "평문"; empty input throws the same exception.
        var e = Assert.Throws<InvalidDataException>(() => CoreEditor.Open(new byte[] { 1, 0, 2 }, fonts));
        Assert.Contains("평문", e.Message);
        Assert.Throws<InvalidDataException>(() => CoreDocument.Open(ReadOnlySpan<byte>.Empty));
    }
}
