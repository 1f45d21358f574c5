/*
 * Tests for the presentation engine: decks are built from an outline or as a blank, reopened
 * through CoreSlides.Open, and checked through their text maps, display lists decoded with
 * DisplayList.Decode, and PDF output. Edits go through Edit, which returns null on success and a
 * message on failure, or through Call with a JSON op.
 */
using System.Text.Json.Nodes;
using XHwp.Core;
using XHwp.Render;

namespace XHwp.Tests;

/// <summary>Presentations through the engine stand-in.</summary>
public class SlidesTests
{
    /// <summary>
    /// Collects the text of every text frame on one slide, in the order TextMaps returns them.
    /// </summary>
    static string[] Texts(CoreSlides deck, int slide) => deck.TextMaps(slide).Select(t => (string)t!["text"]!).ToArray();

    [Fact]
    public void OutlineBecomesSlidesOfTitlesAndBullets()
    {
        using var fonts = new CoreFonts();
        // Each "#" or "##" line starts a new slide with that title, and the "-" lines beneath it
        // become one body whose items are joined with newlines.
        var bytes = CoreSlides.OutlinePresentation("# 첫 장\n- 하나\n- 둘\n\n## 둘째 장\n- 셋\n", fonts);
        using var deck = CoreSlides.Open(bytes, "deck.xdeck", fonts);
        Assert.Equal(2u, deck.Size().Count);
        Assert.Equal(["첫 장", "하나\n둘"], Texts(deck, 0));
        Assert.Equal(["둘째 장", "셋"], Texts(deck, 1));
        var glyphs = DisplayList.Decode(deck.PageDisplay(0)!).Pages[0].Items.OfType<DlGlyphs>().First();
        // The first glyph run on slide 0 is drawn at size 3200.
        Assert.Equal(3200, glyphs.Size);
        Assert.StartsWith("%PDF-", System.Text.Encoding.ASCII.GetString(deck.Pdf()[..5]));
    }

    [Fact]
    public void OutlineRules()
    {
        using var fonts = new CoreFonts();
        // A bullet before any title is rejected, and so are 101 titles and whitespace-only input.
        Assert.Throws<ArgumentException>(() => CoreSlides.OutlinePresentation("- 고아\n# 제목", fonts));
        Assert.Throws<ArgumentException>(() => CoreSlides.OutlinePresentation(string.Concat(Enumerable.Range(0, 101).Select(i => $"# {i}\n")), fonts));
        Assert.Throws<ArgumentException>(() => CoreSlides.OutlinePresentation(" \n", fonts));
        // Without markers, an unindented line becomes a title, while an indented line or a "•"
        // line becomes a bullet of the current slide.
        using var deck = CoreSlides.Open(CoreSlides.OutlinePresentation("제목\n  들여 쓴 줄\n• 글머리\n다음 제목", fonts), "p", fonts);
        Assert.Equal(["제목", "들여 쓴 줄\n글머리"], Texts(deck, 0));
        Assert.Equal(["다음 제목"], Texts(deck, 1));
    }

    [Fact]
    public void WordArtIsKeptPerShape()
    {
        using var fonts = new CoreFonts();
        using var deck = CoreSlides.NewBlank(fonts);
        Assert.Null(deck.WordArt(0, 0));
        Assert.Null(deck.SetWordArt(0, 0, "물결", "textWave1"));
        Assert.Equal("textWave1", (string)deck.WordArt(0, 0)!["warp"]!);
        // An unknown op returns a message that ends with the op name, rather than throwing.
        Assert.Equal("이 작업을 할 수 없습니다: spin", deck.Edit(new JsonObject { ["op"] = "spin" }));
    }

    [Fact]
    public void HiddenInkIsLeftOutOfTheLayer()
    {
        using var fonts = new CoreFonts();
        using var deck = CoreSlides.NewBlank(fonts);
        deck.Call(new JsonObject { ["op"] = "insert_ink", ["slide"] = 0, ["x"] = 0, ["y"] = 0, ["w"] = 1270000, ["h"] = 1270000 });
        // Counts the rectangles in the layer display of slide 0. With the ink inserted, the full
        // layer has 3, the bare layer has 2, and hiding ink removes one more.
        int Boxes(bool bare) => DisplayList.Decode(deck.LayerDisplay(0, [], bare)).Pages[0].Items.OfType<DlRect>().Count();
        Assert.Equal(3, Boxes(false));
        Assert.Equal(2, Boxes(true));
        deck.InkHidden = true;
        Assert.Equal(1, Boxes(true));
    }

    [Fact]
    public void LockedDeckOpensOnlyWithItsPassword()
    {
        using var fonts = new CoreFonts();
        using var deck = CoreSlides.NewBlank(fonts);
        Assert.Null(deck.Edit(new JsonObject { ["op"] = "set_password", ["password"] = "pw" }));
        Assert.True(deck.HasPassword);
        var locked = deck.Save();
        Assert.Throws<InvalidDataException>(() => CoreSlides.Open(locked, "d", fonts));
        Assert.Throws<InvalidDataException>(() => CoreSlides.Open(locked, "d", fonts, "nope"));
        using var back = CoreSlides.Open(locked, "d", fonts, "pw");
        Assert.True(back.HasPassword);
        // The layouts op needs no open deck and returns three entries.
        Assert.Equal(3, CoreSlides.GlobalCall(new JsonObject { ["op"] = "layouts" })!.AsArray().Count);
    }
}
