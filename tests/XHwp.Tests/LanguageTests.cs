using System.IO.Compression;
using System.Text;
using XHwp.Core;

namespace XHwp.Tests;

/// <summary>Spelling, hanja and quick-correct dictionaries, thesaurus and bilingual books, through the engine stand-in.</summary>
public class LanguageTests
{
    static string Dir() => Directory.CreateTempSubdirectory("xhwp").FullName;

    /// <summary>
    /// Disposing the GZipStream flushes it and closes the file before the test reads it.
    /// </summary>
    static void Gz(string path, string text)
    {
        using var gz = new GZipStream(File.Create(path), CompressionLevel.Fastest);
        gz.Write(Encoding.UTF8.GetBytes(text));
    }

    [Fact]
    public void SpellingChecksSuggestsAndIgnores()
    {
        // The first line names the dictionary and the rest are words, 3 here. The loaded state is
        // process-wide.
        Assert.True(CoreSpell.Load("test-ko\n학교\n사과\napple\n"u8));
        Assert.Contains(CoreSpell.Installed(), b => (string?)b!["name"] == "test-ko" && (int)b["words"]! == 3);
        Assert.True(CoreSpell.Check("학교"));
        Assert.False(CoreSpell.Check("학꾜"));
        Assert.Equal("학교", CoreSpell.Suggest("학꾜", 3)[0]);
        // The second argument caps how many suggestions come back.
        Assert.Single(CoreSpell.Suggest("학꾜", 1));

        using var session = new CoreSpell();
        var issue = Assert.Single(session.CheckText("사과 appel 학교"));
        // The offset counts characters: "사과 " is 3.
        Assert.Equal(("appel", 3, "apple"), ((string)issue!["word"]!, (int)issue["offset"]!, (string)issue["suggestions"]![0]!));
        // Ignore lasts only for this session; the fresh one below still flags words.
        session.Ignore("appel");
        Assert.Empty(session.CheckText("사과 appel 학교"));

        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("사과", "학꾜 apple"), fonts);
        using var fresh = new CoreSpell();
        var found = Assert.Single(ed.SpellIssues(fresh));
        Assert.Equal((1, 0, 2), ((int)found!["para"]!, (int)found["pos"]!["off"]!, (int)found["end"]!["off"]!));
        Assert.Single(ed.SpellMarks(fresh, 0));

        // The repeated 우리말 is stored once, giving 2. Adding an existing word returns false.
        Assert.Equal(2, CoreSpell.SetUserWords("우리말\n한글\n우리말\n"));
        Assert.True(CoreSpell.AddUserWord("훈민정음"));
        Assert.False(CoreSpell.AddUserWord("한글"));
        Assert.Equal("우리말\n한글\n훈민정음", CoreSpell.UserWords());
        Assert.True(CoreSpell.Check("훈민정음"));
    }

    [Fact]
    public void DictionariesLoadOnceAndFindHanja()
    {
        var dir = Dir();
        Gz(Path.Combine(dir, "hanja-words.tsv.gz"), "");
        File.WriteAllText(Path.Combine(dir, "hanja-words-own.tsv"), "학교\t學校\t배우는 곳\n");
        File.WriteAllText(Path.Combine(dir, "quick-correct.tsv"), "ㄱㅅ\t감사합니다\n");
        // 학교 comes from the own file. The gz table is empty, so its length is 0.
        CoreDict.LoadAll(dir);
        Assert.Equal("學校", (string)CoreDict.HanjaWindow("학교")!["candidates"]![0]!["hanja"]!);
        Assert.Equal(0, CoreDict.HanjaTableLength);
        Assert.Null(CoreDict.HanjaWindow("없는말"));

        var other = Dir();
        File.WriteAllText(Path.Combine(other, "hanja-words-own.tsv"), "국어\t國語\n");
        // LoadAll takes effect once; the second folder's 국어 is never read.
        CoreDict.LoadAll(other);
        Assert.Null(CoreDict.HanjaWindow("국어"));

        var table = Path.Combine(other, "table.gz");
        Gz(table, "산수\t算數\n수학\t數學\n");
        // LoadHanjaTable takes gzip bytes and returns the rows read, 2 here.
        Assert.Equal(2, CoreDict.LoadHanjaTable(File.ReadAllBytes(table)));
        Assert.Equal(2, CoreDict.HanjaTableLength);
        // The "#" line is a comment, so one entry is read.
        Assert.Equal(1, CoreDict.LoadQuickCorrect("a\tb\n# note\n", replace: false));

        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("내 학교에서"), fonts);
        // In "내 학교에서", 학교 spans offsets 2 to 4. A caret inside it finds the word without the
        // trailing 에서; a caret on 내 finds nothing.
        var target = Assert.Single(ed.HanjaTargets(new InputCtx(Pos.Body(0, 3), Pos.Body(0, 3))));
        Assert.Equal(("학교", 2, 4), ((string)target!["word"]!, (int)target["pos"]!["off"]!, (int)target["end"]!["off"]!));
        Assert.Empty(ed.HanjaTargets(new InputCtx(Pos.Body(0, 0), Pos.Body(0, 0))));
    }

    [Fact]
    public void BilingualLookupAndThesaurus()
    {
        var dir = Dir();
        Gz(Path.Combine(dir, "pilot-en-ko.tsv.gz"), "apple\t사과\napple\t능금\n");
        Gz(Path.Combine(dir, "urimalsaem-ko.tsv.gz"), "기쁨\t즐거운 마음\t환희, 즐거움\t슬픔\n");
        // Two rows with one headword both come back, in file order. The pair picks the file by its
        // name.
        Assert.Equal(["사과", "능금"], CoreBilingual.Lookup(dir, "en-ko", "apple").Select(m => (string)m!["meaning"]!));
        Assert.Empty(CoreBilingual.Lookup(dir, "en-ko", "pear"));
        Assert.Single(CoreBilingual.Lookup(dir, "ko", "기쁨"));
        // Thesaurus takes no folder. It runs after Lookup has read the ko book: synonyms from the
        // third column, antonyms from the fourth.
        Assert.Equal(["환희", "즐거움"], CoreBilingual.Thesaurus("기쁨").Select(x => (string)x!));
        Assert.Equal(["슬픔"], CoreBilingual.ThesaurusKo("기쁨").Select(x => (string)x!));
        Assert.Empty(CoreBilingual.Lookup(dir, "xx-yy", "apple"));
        Assert.Empty(CoreBilingual.Lookup(dir, "ja-ko", "りんご"));
    }
}
