using System.IO.Compression;
using System.Text.Json.Nodes;
using XHwp.Core;

namespace XHwp.Tests;

/// <summary>The jobs that run on XHwp.Core's own code: loanwords, ink, Word action forms, dialog data.</summary>
public class NoEngineTests
{
    static string Temp(string name, string text)
    {
        var dir = Directory.CreateTempSubdirectory("xhwp").FullName;
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void LoanwordsLoadPlainAndGzippedAndFindInOrder()
    {
        var table = "# hangul\torigin\n버스\tbus\t교통\n버스터미널\tbus terminal\t교통\n미니버스\tminibus\t교통\n";
        var plain = Temp("loan.tsv", table);
        var rows = typeof(Loanwords).GetField("_rows", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;

        Assert.False(Loanwords.Load(plain + ".missing"));
        Assert.True(Loanwords.Load(plain));
        Assert.Equal(["버스", "버스터미널", "미니버스"], Loanwords.Find(" BUS ").Select(r => r.Hangul));
        Assert.Empty(Loanwords.Find("  "));

        rows.SetValue(null, null);
        var gz = plain + ".gz";
        using (var s = new GZipStream(File.Create(gz), CompressionLevel.Fastest))
            s.Write(System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 300).Select(i => $"말{i}\tword{i}\n"))));
        Assert.True(Loanwords.Load(gz));
        Assert.Equal(200, Loanwords.Find("word").Count);
        Assert.Equal("word7", Loanwords.Find("말7")[0].Origin);

        Assert.Equal(["bus", "bus(버스)", "버스", "버스(bus)"], Enumerable.Range(0, 4).Select(f => Loanwords.Form("버스", "bus", f)));
    }

    [Fact]
    public void InkCaptureIsRelativeToItsBox()
    {
        var ink = CoreWordInk.Capture([new(100, 50, null, 1000), new(130, 90, null, 3000)]);
        Assert.Equal((30, 40, 100, 50), ((int)ink["Width"]!, (int)ink["Height"]!, (int)ink["Left"]!, (int)ink["Top"]!));
        Assert.Contains(">0 0 1, 30 40 3</trace>", (string)ink["Xml"]!);
        Assert.DoesNotContain("name=\"F\"", (string)ink["Xml"]!);

        var pressed = (string)CoreWordInk.Capture([new(5, 5, 0.5f, 0), new(6, 7, 1f, 2000)])["Xml"]!;
        Assert.Contains("name=\"F\"", pressed);
        Assert.Contains(">0 0 0.5 0, 1 2 1 2</trace>", pressed);
        Assert.Throws<ArgumentException>(() => CoreWordInk.Capture([new(0, 0, 0.5f, 0), new(1, 1, null, 1)]));
        Assert.Throws<ArgumentException>(() => CoreWordInk.Capture([]));
    }

    static JsonObject Ink(string units = "s", params double[][] samples) => JsonNode.Parse($$"""
        {"channels": [{"name": "X"}, {"name": "Y"}, {"name": "F", "min": 0, "max": 200}, {"name": "T", "units": "{{units}}"}],
         "traces": [{"id": "t1", "samples": {{System.Text.Json.JsonSerializer.Serialize(samples)}}}]}
        """)!.AsObject();

    [Fact]
    public void InkReplayStartsAtZeroWithScaledPressure()
    {
        var points = CoreWordInk.ReplayPoints(Ink("s", [1, 2, 100, 2], [3, 4, 250, 2.5]));
        Assert.Equal([0, 500], points.Select(p => p.Milliseconds));
        Assert.Equal([0.5, 1], points.Select(p => p.Pressure!.Value));
        Assert.Equal("t1", points[0].TraceId);
    }

    [Fact]
    public void InkReplayRefusesWhatItCannotPlay()
    {
        var noTime = Ink("s", [1, 2, 3, 4]);
        noTime["channels"]!.AsArray().RemoveAt(3);
        Assert.Throws<ArgumentException>(() => CoreWordInk.ReplayPoints(noTime));
        Assert.Throws<ArgumentException>(() => CoreWordInk.ReplayPoints(Ink("hours", [1, 2, 3, 4])));
        Assert.Throws<ArgumentException>(() => CoreWordInk.ReplayPoints(Ink("s", [1, 2, 3])));
        Assert.Throws<ArgumentException>(() => CoreWordInk.ReplayPoints(Ink("ms", [1, 2, 3, 9], [1, 2, 3, 4])));
        Assert.Throws<ArgumentException>(() => CoreWordInk.ReplayPoints(Ink("ms")));
    }

    [Fact]
    public void WordActionFormsBuildTheirBody()
    {
        Assert.Equal(["Instruction", "Result"], CoreWordInputs.Fields("WordFieldInsert", null).Select(f => f.Key));
        var body = CoreWordInputs.Build("WordWatermark", null, new Dictionary<string, string> { ["Text"] = "대외비" });
        Assert.Equal("대외비", (string)body["Text"]!);
        Assert.Equal("C0C0C0", (string)body["Color"]!);
        Assert.True((bool)body["Semitransparent"]!);
    }

    [Fact]
    public void WordActionFormsRefuseBadValues()
    {
        var bad = new (string Action, Dictionary<string, string> Values)[]
        {
            ("WordFieldInsert", new() { ["Instruction"] = " " }),
            ("WordEnvelope", new() { ["Delivery"] = "서울", ["Size"] = "A4" }),
            ("WordMarkCitation", new() { ["Long"] = "x", ["Category"] = "17" }),
            ("WordInkInsert", new() { ["Xml"] = "<ink/>", ["Width"] = "0" }),
            ("WordWatermark", new() { ["Text"] = "x", ["Color"] = "#12345" }),
        };
        foreach (var (action, values) in bad)
            Assert.Throws<ArgumentException>(() => CoreWordInputs.Build(action, null, values));

        var remove = new JsonObject { ["Remove"] = true };
        Assert.Empty(CoreWordInputs.Fields("WordCoverPage", remove));
        Assert.Equal(remove.ToJsonString(), CoreWordInputs.Build("WordCoverPage", remove, new Dictionary<string, string>()).ToJsonString());
    }

    [Fact]
    public void WordParametersAttachPenTimeAndAuthor()
    {
        var now = new DateTime(2026, 3, 4, 5, 6, 7);
        var pen = JsonNode.Parse(CoreWordParameters.Attach("WordBorderPaint", null, 2, 5, 0xFF, now))!;
        Assert.Equal((2, 5, 255), ((int)pen["style"]!, (int)pen["Width"]!, (int)pen["Color"]!));
        Assert.Null(pen["DateTime"]);

        var track = JsonNode.Parse(CoreWordParameters.Attach("WordTrackJustMine", null, 0, 0, null, now))!;
        Assert.Equal("2026-03-04T05:06:07", (string)track["DateTime"]!);
        Assert.Equal(Environment.UserName, (string)track["Author"]!);
        var kept = JsonNode.Parse(CoreWordParameters.Attach("WordTrackForEveryone", new JsonObject { ["Author"] = "김" }, 0, 0, null, now))!;
        Assert.Equal("김", (string)kept["Author"]!);

        Assert.Equal(17, CoreWordParameters.PenStyles.Count);
        Assert.Equal((1, "실선"), CoreWordParameters.PenStyles[1]);
        Assert.Equal(["0.1 mm", "5 mm"], new[] { CoreWordParameters.PenWidths[0].Label, CoreWordParameters.PenWidths[^1].Label });
    }

    [Fact]
    public void DialogCharacterAreasDropWhatCannotBePrinted()
    {
        var punct = DialogHostData.CharsOf("punct");
        Assert.Contains("\u2010", punct);
        Assert.DoesNotContain("\u2003", punct);
        Assert.DoesNotContain("\u200B", punct);
        Assert.DoesNotContain("\u2028", punct);
        Assert.DoesNotContain("\u2065", punct);
        Assert.Empty(DialogHostData.CharsOf("nowhere"));
    }

    [Fact]
    public void DialogHanjaLooksUpByRadicalStrokesAndMeaning()
    {
        var rs = Temp("hanja-rs.tsv", "#char\trad\trest\ttotal\n木\t75\t0\t4\n本\t75\t1\t5\n林\t75\t4\t8\n休\t9\t4\t6\nbad\tx\t1\t1\n");
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(rs)!, "hanja-saegim.tsv"), "나무\t木\n나무\t木\n근본\t本\n");
        Assert.True(DialogHostData.LoadHanja(Path.GetDirectoryName(rs)!));

        Assert.Equal(["木", "本", "林"], DialogHostData.ByRadical(75, -1));
        Assert.Equal(["林"], DialogHostData.ByRadical(75, 4));
        Assert.Equal(["休"], DialogHostData.ByTotal(6));
        Assert.Equal(["木"], DialogHostData.Saegim("나 무"));
        Assert.Equal(["本"], DialogHostData.Family("hanjaTotal:5")!.Select(r => r.Item1));
        Assert.Equal("나무", DialogHostData.Family("saegimHit:나무")!.Single().Item1);
        Assert.Empty(DialogHostData.Family("saegimHit:없음")!);
        Assert.Null(DialogHostData.Family("unknown:1"));
        Assert.Null(DialogHostData.Family("nokey"));
    }

    [Fact]
    public void DialogStyleEditsCarryTheHeadingColour()
    {
        var report = DialogHostData.StyleSets.Single(s => s.Name == "보고서 1");
        var edits = DialogHostData.StyleEdits(report).ToList();
        Assert.Equal(["바탕글", "본문", "개요 1", "개요 2", "개요 3"], edits.Select(e => e.Item1));
        Assert.Equal(0x80331Au, (uint)edits[2].Item2["TextColor"]!);
        Assert.Equal(1500, (int)edits[2].Item2["Height"]!);
        Assert.Null(DialogHostData.StyleEdits(DialogHostData.StyleSets[0]).Last().Item2["TextColor"]);
    }

    [Fact]
    public void DialogFixesLoadAndAnswer()
    {
        var path = Temp("dialog-fixes.json", """{"fix":{"Para":{"Indent":{"Left":{"type":"spin"}}}},"dropTabs":{"Para":["Tabs"]}}""");
        var fixes = DialogFixes.Load(path);
        Assert.Equal("spin", (string)fixes.Of("Para", "Indent", "Left")["type"]!);
        Assert.Null(fixes.Of("Para", "Indent", "Right"));
        Assert.True(fixes.Dropped("Para", "Tabs"));
        Assert.False(fixes.Dropped("Para", "Indent"));
        Assert.Null(DialogFixes.Load(path + ".missing"));
        Assert.Null(DialogFixes.Load(Temp("broken.json", "{not json")));
    }
}
