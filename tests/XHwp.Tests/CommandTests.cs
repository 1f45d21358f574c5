/*
 * Runs named editor commands through CoreEditor.Command and checks two things: the document text
 * that results, and the user-facing sentence CoreWordReports.Feedback builds from each
 * InputResult. It covers entering the header and footer, inserting and updating fields, mail-merge
 * check, preview and finish with a CSV source, and copying and pasting in several formats. It also
 * covers reading and folding the outline, and what happens with an unknown command. Positions are
 * body paragraph and offset pairs, carets come from EngineTests.At, and command arguments are
 * passed as JSON strings.
 */
using System.Text.Json.Nodes;
using XHwp.Core;

namespace XHwp.Tests;

/// <summary>Editor commands, header and footer, reports, clipboard and outline, through the engine stand-in.</summary>
public class CommandTests
{
    [Fact]
    public void TypingInTheFooterLeavesTheBody()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("본문 첫 문단"), fonts);
        // Returns both a result whose context caret is inside the footer and a body caret, here
        // still at offset 2.
        var (result, caret) = CoreWordEditing.HeaderFooter(ed, EngineTests.At(0, 2), footer: true);
        Assert.True(result.Ok);
        Assert.Equal(2u, caret.off);
        Assert.Equal("footer", ed.ContainerKind(result.Ctx!.Caret));
        // Typing through the footer context edits only the footer. The body paragraph keeps its
        // text and still reports container kind "body".
        ed.Type(result.Ctx!, "쪽 아래");
        Assert.Equal("본문 첫 문단", ed.ParagraphText(Pos.Body(0, 0)));
        Assert.Equal("쪽 아래", ed.ParagraphText(result.Ctx!.Caret));
        Assert.Equal("body", ed.ContainerKind(Pos.Body(0, 0)));
    }

    [Fact]
    public void GalleryThatGrowsTheFirstParagraphShiftsTheCaret()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("abcdef"), fonts);
        // Gallery JSON that sets the header text "머리" changes the document, and the body caret
        // comes back at offset 4 instead of 3.
        var (result, caret) = CoreWordEditing.HeaderFooter(ed, EngineTests.At(0, 3), footer: false, """{"Target":"header","Text":"머리"}""");
        Assert.True(result.Changed);
        Assert.Equal(4u, caret.off);
        Assert.Equal("머리", ed.ParagraphText(result.Ctx!.Caret));
    }

    [Fact]
    public void FieldUpdateReportReadsAndFeedsBack()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("오늘: "), fonts);
        // The field goes at offset 4, the end of "오늘: ", and shows its stored Result "old" until
        // it is updated. The doubled backslashes are JSON escapes for the instruction DATE \@
        // "yyyy".
        var insert = ed.Command("WordFieldInsert", EngineTests.At(0, 4), """{"Instruction":"DATE \\@ \"yyyy\"","Result":"old"}""");
        Assert.True(insert.Ok);
        Assert.Equal("오늘: old", ed.ParagraphText(Pos.Body(0, 0)));

        // Read runs WordFieldUpdate and returns its data. One field is updated, and its text
        // becomes the current year. An unknown action name makes Read throw
        // InvalidOperationException.
        var data = CoreWordReports.Read(ed, EngineTests.At(0, 0), "WordFieldUpdate");
        Assert.Equal(1, (int)data["updated"]!);
        Assert.Equal($"오늘: {DateTime.Now.Year}", ed.ParagraphText(Pos.Body(0, 0)));
        Assert.Equal("필드 1개를 업데이트했습니다.", CoreWordReports.Feedback("WordFieldUpdate", ed.Command("WordFieldUpdate", EngineTests.At(0, 0))));
        Assert.Throws<InvalidOperationException>(() => CoreWordReports.Read(ed, EngineTests.At(0, 0), "NoSuchAction"));
    }

    [Fact]
    public void MailMergeRunsOnTheRecipientsItIsGiven()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("받는 분: "), fonts);
        Assert.True(ed.Command("WordFieldInsert", EngineTests.At(0, 6), """{"Instruction":"MERGEFIELD 이름"}""").Ok);
        // The header row gives the columns 이름 and 주소; each later row becomes one record, two in
        // all.
        var source = CoreWordMerge.FromCsv("이름,주소\n김,서울\n이,부산\n"u8);
        // The check passes because the document's only merge field, 이름, is one of the columns.
        Assert.Equal("병합 오류가 없습니다.", CoreWordReports.Feedback("WordMergeCheck", ed.Command("WordMergeCheck", EngineTests.At(0, 0), source.ToJsonString())));
        // Typing "안내\n" at the start pushes the field's paragraph down to index 1.
        ed.Type(EngineTests.At(0, 0), "안내\n");
        // Preview of record 2 (shown as "2/2") fills the field with that record's 이름, "이".
        var preview = ed.Command("WordMergePreview", EngineTests.At(0, 0), new JsonObject { ["Columns"] = source["Columns"]!.DeepClone(), ["Records"] = source["Records"]!.DeepClone(), ["Record"] = 2 }.ToJsonString());
        Assert.Equal("레코드 2/2 미리 보기", CoreWordReports.Feedback("WordMergePreview", preview));
        Assert.Equal("받는 분: 이", ed.ParagraphText(Pos.Body(1, 0)));
        // The flags [true, false] keep only the first record, so Finish merges one record.
        var body = CoreWordMerge.Recipients(source, [true, false], "");
        Assert.Equal("레코드 1개를 병합했습니다.", CoreWordReports.Feedback("WordMergeFinish", ed.Command("WordMergeFinish", EngineTests.At(0, 0), body.ToJsonString())));
        // When the source columns lack 이름, the result's missing_columns names it.
        var missing = ed.Command("WordMergeCheck", EngineTests.At(0, 0), """{"Columns":["주소"],"Records":[]}""");
        Assert.Equal(["이름"], missing.Data!["missing_columns"]!.AsArray().Select(x => (string)x!));
    }

    [Fact]
    public void FeedbackSpeaksForEachAction()
    {
        // Local helper that builds a successful result with the given JSON data and message "msg",
        // so each Feedback branch depends only on its data.
        InputResult Ok(string data) => new(true, true, null, JsonNode.Parse(data), "msg", null);
        Assert.Equal("레코드 2/5 미리 보기", CoreWordReports.Feedback("WordMergePreview", Ok("""{"record":2,"records":5}""")));
        // Record 0 means the preview shows field names rather than a record.
        Assert.Equal("병합 필드 이름을 표시합니다.", CoreWordReports.Feedback("WordMergePreview", Ok("""{"record":0}""")));
        Assert.Equal("레코드 3개를 병합했습니다.", CoreWordReports.Feedback("WordMergeFinish", Ok("""{"records":3}""")));
        Assert.Equal("병합 오류가 없습니다.", CoreWordReports.Feedback("WordMergeCheck", Ok("""{"ok":true}""")));
        // Missing columns are joined with ", ", and the unmatched address parts follow after " ·
        // ".
        Assert.Equal("없는 열: 이름, 주소 · 연결되지 않은 주소 칸: 도시",
            CoreWordReports.Feedback("WordMergeCheck", Ok("""{"ok":false,"missing_columns":["이름","주소"],"unmatched_parts":["도시"]}""")));
        Assert.Equal("자동 하이픈 설정을 켰습니다.", CoreWordReports.Feedback("WordHyphenation", Ok("""{"auto":true}""")));
        // Data without "auto" is reported as switched off.
        Assert.Equal("자동 하이픈 설정을 껐습니다.", CoreWordReports.Feedback("WordHyphenation", Ok("{}")));
        Assert.Equal("테마 효과: strong", CoreWordReports.Feedback("WordThemeEffects", Ok("""{"design":"strong"}""")));
        // An unknown action falls back to the result's message. A failed result uses its message
        // too, and a fixed sentence is used when it has none.
        Assert.Equal("msg", CoreWordReports.Feedback("Other", Ok("{}")));
        Assert.Equal("안 됨", CoreWordReports.Feedback("WordFieldUpdate", new InputResult(false, false, null, null, "안 됨", null)));
        Assert.Equal("명령을 실행하지 못했습니다.", CoreWordReports.Feedback("WordFieldUpdate", new InputResult(false, false, null, null, null, null)));
    }

    [Fact]
    public void CopiedRangePastesElsewhere()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("hello <world>", "tail"), fonts);
        // Copies offsets 6..13, "<world>". The HTML form escapes the angle brackets inside a
        // paragraph, and the RTF form keeps them as they are.
        var (text, html, rtf, fragment) = ed.CopyFormats(Pos.Body(0, 6), Pos.Body(0, 13));
        Assert.Equal("<world>", text);
        Assert.Equal("<p>&lt;world&gt;</p>", html);
        Assert.Contains("<world>", rtf);
        // Pasting the fragment at the end of "tail" (offset 4) returns the end caret 4 + 7 = 11.
        var end = ed.PasteFragment(Pos.Body(1, 4), fragment!)!.Value;
        Assert.Equal(11u, end.off);
        Assert.Equal(["hello <world>", "tail<world>"], new[] { ed.ParagraphText(Pos.Body(0, 0))!, ed.ParagraphText(Pos.Body(1, 0))! });
        // The RTF font table adds no text. The \'41 hex escape yields "A", so "xA" goes in and the
        // caret ends at 11 + 2 = 13.
        Assert.Equal(13u, ed.PasteRtf(Pos.Body(1, 11), @"{\rtf1{\fonttbl{\f0 Arial;}}x\'41}")!.Value.off);
        Assert.Equal("tail<world>xA", ed.ParagraphText(Pos.Body(1, 0)));
    }

    [Fact]
    public void PastedHtmlMakesAParagraphPerBlock()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Blank(fonts);
        // Each <p> and <div> starts a paragraph, <br> also splits one, and &amp; is decoded. The
        // end caret is at paragraph 2, offset 5, after "three".
        var end = ed.PasteHtml(Pos.Body(0, 0), "<html><body><p>one &amp; only</p><div>two<br>three</div></body></html>")!.Value;
        Assert.Equal((2u, 5u), (end.para, end.off));
        Assert.Equal(["one & only", "two", "three"], Enumerable.Range(0, 3).Select(i => ed.ParagraphText(Pos.Body((uint)i, 0))));
    }

    [Fact]
    public void OutlineReadsHeadingsAndFoldsThem()
    {
        using var fonts = new CoreFonts();
        // Lines made of '#' marks followed by a space are headings, and the number of marks is the
        // level. "#없음", with no space, and "본문" are not headings.
        using var ed = CoreEditor.Open(EngineTests.Text("# 서론", "본문", "## 배경", "### 세부", "# 결론", "#없음"), fonts);
        var headings = CoreWordOutline.Read(ed);
        Assert.Equal([("서론", 1), ("배경", 2), ("세부", 3), ("결론", 1)], headings.Select(h => (h.Text, h.Level)));
        Assert.Equal(1, headings[0].Page);
        // Folding 배경 hides its level-3 child 세부 while keeping its sibling at level 1. A level
        // limit of 1 keeps only the level-1 headings.
        var visible = CoreWordOutline.Visible(headings, 9, new HashSet<ulong> { headings[1].Id });
        Assert.Equal(["서론", "배경", "결론"], visible.Select(h => h.Text));
        Assert.Equal(["서론", "결론"], CoreWordOutline.Visible(headings, 1, new HashSet<ulong>()).Select(h => h.Text));
    }

    [Fact]
    public void UnknownCommandIsNotOk()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Blank(fonts);
        // An unknown command comes back not Ok, with a message that names it. Schema returns null
        // for it, while WordFieldInsert's schema mentions Instruction.
        var r = ed.Command("NoSuchCommand", EngineTests.At(0, 0));
        Assert.False(r.Ok);
        Assert.Contains("NoSuchCommand", r.Message);
        Assert.Null(CoreEditor.Schema("NoSuchCommand"));
        Assert.Contains("Instruction", CoreEditor.Schema("WordFieldInsert")!.ToJsonString());
    }
}
