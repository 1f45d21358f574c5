using System.Text;
using System.Text.Json.Nodes;
using XHwp.Core;

namespace XHwp.Tests;

/// <summary>Review, live editing ops, pictures and view state, through the engine stand-in.</summary>
public class ReviewTests
{
    [Fact]
    public void MemosAreListedFoundAndDeleted()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("첫 문단입니다", "둘째"), fonts);
        Assert.True(ed.Command("WordNewComment", new InputCtx(Pos.Body(0, 2), Pos.Body(0, 4)), """{"Text":"확인","Author":"김"}""").Ok);
        Assert.True(ed.Command("WordNewComment", EngineTests.At(1, 2), """{"Text":"둘째 메모"}""").Ok);
        ed.Type(EngineTests.At(0, 2), "머리\n");

        var memos = ed.Memos();
        Assert.Equal(2, memos.Count);
        Assert.Equal(("김", 1L, 0L, 2L), ((string)memos[0]!["author"]!, Pos.Num(memos[0]!["a"]!["para"]), Pos.Num(memos[0]!["a"]!["off"]), Pos.Num(memos[0]!["b"]!["off"])));
        Assert.Equal("확인", ed.ParagraphText(ed.MemoText(memos[0], ed.PagePaper(0)!.Value.Width)!.Value.At));
        var (rect, at) = ed.MemoText(memos[1], ed.PagePaper(0)!.Value.Width)!.Value;
        Assert.Equal("둘째 메모", ed.ParagraphText(at));
        Assert.True(rect.X > 59528);
        Assert.Equal(2, ed.MemoBoxes().Count);

        Assert.True(ed.DeleteMemo((ulong)(long)memos[0]!["id"]!));
        Assert.Equal(1u, ed.MemoCount);
        Assert.Equal("문단입니다", ed.ParagraphText(Pos.Body(1, 0)));
    }

    [Fact]
    public void TrackedTypingIsAChangeWithItsAuthor()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("abc"), fonts);
        var body = CoreWordParameters.Attach("WordTrackJustMine", new JsonObject { ["Author"] = "이" }, 0, 0, null, DateTime.Now);
        Assert.True(ed.Command("WordTrackJustMine", EngineTests.At(0, 0), body).Ok);
        ed.Type(EngineTests.At(0, 3), "de");
        var change = Assert.Single(ed.Changes());
        Assert.Equal(("insert", "이", "de"), ((string)change!["type"]!, (string)change["author"]!, (string)change["text"]!));
        Assert.Equal(1, ed.ChangeCount);

        var items = CoreWordReports.ReviewItems(CoreWordReports.Read(ed, EngineTests.At(0, 0), "WordReviewingPane"));
        var item = Assert.Single(items);
        Assert.Equal(("insert", "이", 3u, 5u), (item.Kind, item.Author, item.Range.Anchor.off, item.Range.Caret.off));
        Assert.Equal("삽입", CoreWordReports.ReviewKind(item.Kind));
    }

    [Fact]
    public void ReviewItemsSkipAnItemWithoutAPosition()
    {
        var data = JsonNode.Parse("""{"items":[{"type":"comment","id":1,"text":"x"},{"type":"delete","id":2,"pos":{"sec":0,"para":1,"off":2}}]}""")!.AsObject();
        var item = Assert.Single(CoreWordReports.ReviewItems(data));
        Assert.Equal((2L, 2u, 2u), (item.Id, item.Range.Anchor.off, item.Range.Caret.off));
    }

    [Fact]
    public void AutoHistoryKeepsEachSave()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("v1"), fonts);
        Assert.True(ed.HistorySetAuto(true));
        ed.Save(1);
        ed.Type(EngineTests.At(0, 2), "+");
        ed.Save(1);
        var versions = ed.History()["versions"]!.AsArray();
        Assert.Equal(2, versions.Count);
        Assert.Equal("v1\n", Encoding.UTF8.GetString(ed.HistoryVersion(1)!));
        Assert.True(ed.HistorySetDesc(2, "둘째"));
        Assert.Equal("둘째", (string)ed.History()["versions"]![1]!["desc"]!);
        Assert.True(ed.HistoryDelete(1));
        Assert.Null(ed.HistoryVersion(1));
    }

    [Fact]
    public void TwoEditorsTradeOpsAndAgree()
    {
        using var fonts = new CoreFonts();
        using var a = CoreEditor.Open(EngineTests.Text("one", "two"), fonts);
        using var b = CoreEditor.Open(EngineTests.Text("one", "two"), fonts);
        a.CollabStart(1); b.CollabStart(2);
        a.Type(EngineTests.At(0, 3), "!");
        b.Type(EngineTests.At(1, 0), "2:");
        var (fromA, fromB) = (a.TakeCollabOps(), b.TakeCollabOps());
        Assert.Equal(1, b.ApplyCollabOps(fromA));
        Assert.Equal(1, a.ApplyCollabOps(fromB));
        Assert.Equal("[]", b.TakeCollabOps());
        foreach (var ed in new[] { a, b })
            Assert.Equal(["one!", "2:two"], new[] { ed.ParagraphText(Pos.Body(0, 0))!, ed.ParagraphText(Pos.Body(1, 0))! });
        Assert.Equal(0, a.ApplyCollabOps("[]"));
        a.CollabStop();
    }

    [Fact]
    public void LinkedPictureGivesItsBytesAndBox()
    {
        var dir = Directory.CreateTempSubdirectory("xhwp").FullName;
        var docPath = Path.Combine(dir, "doc.txt");
        File.WriteAllBytes(docPath, EngineTests.Text("그림 문서"));
        File.WriteAllBytes(Path.Combine(dir, "pic.png"), [1, 2, 3]);
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(docPath, fonts);
        var r = ed.Command("WordInsertPicture", EngineTests.At(0, 0), """{"Path":"pic.png","Link":"rel","Width":1000,"Height":2000}""");
        var bin = (ushort)(int)r.Data!["bin"]!;
        Assert.Equal(new byte[] { 1, 2, 3 }, ed.PictureBytes(() => docPath)(bin));
        Assert.Equal(Path.Combine(dir, "pic.png"), ed.LinkPath(bin, docPath));
        var box = Assert.Single(ed.Objects(0));
        Assert.Equal(("picture", 1000, 2000), (box.Kind, box.W, box.H));
        Assert.Equal(box.Ctrl, ed.ObjectAt(0, box.X + 10, box.Y + 10)!.Value.Ctrl);

        var embedded = (ushort)(int)ed.Command("WordInsertPicture", EngineTests.At(0, 0), """{"Data":"AQID"}""").Data!["bin"]!;
        Assert.Null(ed.LinkPath(embedded, docPath));
        Assert.Equal(new byte[] { 1, 2, 3 }, ed.BinData(embedded));
        Assert.Contains(DisplayItems(ed), i => i is DlImage { BinId: var id } && id == embedded);
    }

    static IEnumerable<DlItem> DisplayItems(CoreEditor ed) => XHwp.Render.DisplayList.Decode(ed.DisplayListBytes()).Pages[0].Items;

    [Fact]
    public void ViewStateIsKeptAndReadBack()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("# 제목"), fonts);
        Assert.True(ed.SetUx("""{"zoom":150}"""));
        Assert.Equal(150, (int)ed.Ux()!["zoom"]!);
        Assert.True(ed.SetTrackDisplay("""{"mode":"final"}"""));
        Assert.Contains("final", ed.TrackDisplayJson());
        ed.ReadOnly = true;
        Assert.True(ed.ReadOnly);
        Assert.False(ed.Type(EngineTests.At(0, 0), "x").Ok);
        Assert.Null(ed.Distribution());
        Assert.False(ed.PrivacyHasPassword);
        Assert.Empty(ed.BibSources());
        Assert.Equal("제목", (string)ed.XrefTargets("headings").Single()!["text"]!);
        Assert.Contains("59528", ed.PrintSetupJson());
    }
}
