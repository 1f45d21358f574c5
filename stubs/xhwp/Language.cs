// A plain stand-in for the xhwp engine: spelling, hanja and quick-correct dictionaries, and the
// bilingual books with the thesaurus. All of it is process-wide, as the engine's is.
//   A spelling bundle is UTF-8 text: its name on the first line, then a word per line.
//   Hanja rows are TSV word, hanja[, meaning]; the gzipped table holds the same rows.
//   Quick-correct rows are TSV from, to. Bilingual rows are TSV word, meaning[, synonyms, antonyms]
//   (comma-separated, read from the Korean book "ko").
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using XHwp.Core.Native;

namespace XHwpStub;

static class Lang
{
    public static readonly object Gate = new();
    public static readonly Dictionary<string, HashSet<string>> Bundles = [];
    public static readonly List<string> UserWords = [];
    public static readonly Dictionary<string, List<(string Hanja, string Meaning)>> Hanja = [];
    public static int TableRows;
    public static readonly Dictionary<string, string> QuickCorrect = new() { ["(c)"] = "©", ["(r)"] = "®", ["->"] = "→" };
    public static readonly Dictionary<string, Dictionary<string, (string Meaning, string[] Synonyms, string[] Antonyms)>> Books = [];

    public static IEnumerable<string[]> Rows(string tsv) =>
        tsv.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0 && l[0] != '#').Select(l => l.Split('\t'));

    public static bool Known(string word)
    {
        lock (Gate) return UserWords.Contains(word) || Bundles.Values.Any(b => b.Contains(word));
    }

    static int Distance(string a, string b)
    {
        var d = new int[b.Length + 1];
        for (int j = 0; j <= b.Length; j++) d[j] = j;
        for (int i = 1; i <= a.Length; i++)
        {
            int prev = d[0];
            d[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int cur = d[j];
                d[j] = Math.Min(Math.Min(d[j] + 1, d[j - 1] + 1), prev + (a[i - 1] == b[j - 1] ? 0 : 1));
                prev = cur;
            }
        }
        return d[b.Length];
    }

    /// <summary>The known words nearest by edit distance (at most 2), nearest first.</summary>
    public static List<string> Suggest(string word, int max)
    {
        lock (Gate)
            return Bundles.Values.SelectMany(b => b).Concat(UserWords).Distinct()
                .Select(w => (w, d: Distance(word, w))).Where(x => x.d is > 0 and <= 2)
                .OrderBy(x => x.d).ThenBy(x => x.w, StringComparer.Ordinal).Take(max).Select(x => x.w).ToList();
    }

    public static IEnumerable<Match> Words(string text) => Regex.Matches(text, @"[\p{L}\p{Mn}]+");

    public static JsonObject Issue(Match m) => new()
    {
        ["word"] = m.Value, ["offset"] = m.Index, ["length"] = m.Length,
        ["suggestions"] = new JsonArray(Suggest(m.Value, 5).Select(s => (JsonNode)s).ToArray()),
    };

    public static JsonObject? Window(string word)
    {
        lock (Gate)
            return Hanja.TryGetValue(word, out var c) && c.Count > 0
                ? new JsonObject
                {
                    ["word"] = word,
                    ["candidates"] = new JsonArray(c.Select(x => (JsonNode)new JsonObject { ["hanja"] = x.Hanja, ["meaning"] = x.Meaning }).ToArray()),
                }
                : null;
    }

    public static int AddHanja(string tsv)
    {
        int n = 0;
        lock (Gate)
            foreach (var f in Rows(tsv).Where(f => f.Length >= 2 && f[0].Length > 0 && f[1].Length > 0))
            {
                if (!Hanja.TryGetValue(f[0], out var list)) Hanja[f[0]] = list = [];
                if (list.Any(x => x.Hanja == f[1])) continue;
                list.Add((f[1], f.Length > 2 ? f[2] : ""));
                n++;
            }
        return n;
    }
}

sealed class SpellSession { public readonly HashSet<string> Ignored = []; }

static unsafe class LanguageExports
{
    static SpellSession Session(XhwpSpellSession* s) => N.Get<SpellSession>(s);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_spell_load")]
    static byte SpellLoad(byte* bytes, nuint len)
    {
        var lines = Encoding.UTF8.GetString(N.Span(bytes, len)).Split('\n').Select(l => l.Trim()).ToList();
        if (lines.Count == 0 || lines[0].Length == 0) return 0;
        lock (Lang.Gate) Lang.Bundles[lines[0]] = [.. lines.Skip(1).Where(l => l.Length > 0)];
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_spell_installed_json")]
    static sbyte* SpellInstalled()
    {
        lock (Lang.Gate)
            return N.Json(new JsonArray(Lang.Bundles.Select(b => (JsonNode)new JsonObject { ["name"] = b.Key, ["words"] = b.Value.Count }).ToArray()));
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_spell_check_word")] static byte CheckWord(sbyte* word) => N.B(Lang.Known(N.S(word) ?? ""));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_spell_suggest_json")]
    static sbyte* Suggest(sbyte* word, uint max) => N.Json(new JsonArray(Lang.Suggest(N.S(word) ?? "", (int)max).Select(s => (JsonNode)s).ToArray()));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_spell_add_user_word")]
    static byte AddUserWord(sbyte* word)
    {
        var w = (N.S(word) ?? "").Trim();
        lock (Lang.Gate)
        {
            if (w.Length == 0 || Lang.UserWords.Contains(w)) return 0;
            Lang.UserWords.Add(w);
            return 1;
        }
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_spell_user_words")]
    static sbyte* UserWords() { lock (Lang.Gate) return N.Str(string.Join("\n", Lang.UserWords)); }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_spell_set_user_words")]
    static nuint SetUserWords(sbyte* text)
    {
        lock (Lang.Gate)
        {
            Lang.UserWords.Clear();
            Lang.UserWords.AddRange((N.S(text) ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Distinct());
            return (nuint)Lang.UserWords.Count;
        }
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_spell_session_new")] static XhwpSpellSession* SessionNew() => (XhwpSpellSession*)N.Handle(new SpellSession());
    [UnmanagedCallersOnly(EntryPoint = "xhwp_spell_session_free")] static void SessionFree(XhwpSpellSession* s) => N.Free(s);
    [UnmanagedCallersOnly(EntryPoint = "xhwp_spell_session_ignore")] static void SessionIgnore(XhwpSpellSession* s, sbyte* word) => Session(s).Ignored.Add(N.S(word) ?? "");

    static IEnumerable<Match> Unknown(SpellSession s, string text) =>
        Lang.Words(text).Where(m => !s.Ignored.Contains(m.Value) && !Lang.Known(m.Value));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_spell_check_text_json")]
    static sbyte* CheckText(XhwpSpellSession* s, sbyte* text) =>
        N.Json(new JsonArray(Unknown(Session(s), N.S(text) ?? "").Select(m => (JsonNode)Lang.Issue(m)).ToArray()));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_spell_issues_json")]
    static sbyte* SpellIssues(XhwpEditor* e, XhwpSpellSession* s)
    {
        var body = N.Get<Editor>(e).Doc.Body;
        var issues = new JsonArray();
        for (int i = 0; i < body.Count; i++)
            foreach (var m in Unknown(Session(s), body[i]))
            {
                var o = Lang.Issue(m);
                o["para"] = i;
                o["pos"] = N.Json(new XhwpPos { para = (uint)i, off = (uint)m.Index });
                o["end"] = N.Json(new XhwpPos { para = (uint)i, off = (uint)(m.Index + m.Length) });
                issues.Add((JsonNode)o);
            }
        return N.Json(issues);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_spell_marks_json")]
    static sbyte* SpellMarks(XhwpEditor* e, XhwpSpellSession* s, int page, XhwpPos* typing)
    {
        var ed = N.Get<Editor>(e);
        var marks = new JsonArray();
        for (int i = 0; i < ed.Doc.Body.Count; i++)
            foreach (var m in Unknown(Session(s), ed.Doc.Body[i]))
                foreach (var r in ed.Selection(new XhwpPos { para = (uint)i, off = (uint)m.Index }, new XhwpPos { para = (uint)i, off = (uint)(m.Index + m.Length) }))
                    if (r.page == page)
                        marks.Add((JsonNode)new JsonObject { ["page"] = r.page, ["x"] = r.x, ["y"] = r.y, ["w"] = r.w, ["h"] = r.h, ["word"] = m.Value });
        return N.Json(marks);
    }

    // ---- hanja and quick-correct ----

    [UnmanagedCallersOnly(EntryPoint = "xhwp_dict_load_hanja")] static nuint LoadHanja(sbyte* tsv) => (nuint)Lang.AddHanja(N.S(tsv) ?? "");

    [UnmanagedCallersOnly(EntryPoint = "xhwp_dict_load_hanja_table")]
    static nuint LoadHanjaTable(byte* bytes, nuint len)
    {
        string tsv;
        try
        {
            using var gz = new GZipStream(new MemoryStream(N.Span(bytes, len).ToArray()), CompressionMode.Decompress);
            tsv = new StreamReader(gz, Encoding.UTF8).ReadToEnd();
        }
        catch (InvalidDataException) { return 0; }
        int n = Lang.AddHanja(tsv);
        lock (Lang.Gate) Lang.TableRows += n;
        return (nuint)n;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_hanja_table_len")] static nuint TableLen() { lock (Lang.Gate) return (nuint)Lang.TableRows; }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_dict_load_quick_correct")]
    static nuint LoadQuickCorrect(sbyte* tsv, byte replace)
    {
        var rows = Lang.Rows(N.S(tsv) ?? "").Where(f => f.Length >= 2 && f[0].Length > 0).ToList();
        lock (Lang.Gate)
        {
            if (replace != 0) Lang.QuickCorrect.Clear();
            foreach (var f in rows) Lang.QuickCorrect[f[0]] = f[1];
        }
        return (nuint)rows.Count;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_hanja_window_json")] static sbyte* HanjaWindow(sbyte* word) => Lang.Window(N.S(word) ?? "") is { } w ? N.Json(w) : null;

    /// <summary>The word at the caret: the longest start of the letters around it that has candidates.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_hanja_targets_json")]
    static sbyte* HanjaTargets(XhwpEditor* e, sbyte* ctx)
    {
        var ed = N.Get<Editor>(e);
        var c = ed.Clamp(N.Pos(N.J(ctx)?["caret"]));
        var text = ed.Doc.Text(c) ?? "";
        var m = Lang.Words(text).FirstOrDefault(m => m.Index <= c.off && c.off <= m.Index + m.Length);
        var word = m == null ? null : Enumerable.Range(1, m.Length).Reverse().Select(n => m.Value[..n]).FirstOrDefault(x => Lang.Window(x) != null);
        if (word == null || Lang.Window(word) is not { } w) return N.Str("[]");
        w["pos"] = N.Json(c with { off = (uint)m!.Index });
        w["end"] = N.Json(c with { off = (uint)(m.Index + word.Length) });
        return N.Json(new JsonArray(w));
    }

    // ---- bilingual books and thesaurus ----

    [UnmanagedCallersOnly(EntryPoint = "xhwp_dict_load_bilingual")]
    static nuint LoadBilingual(sbyte* id, sbyte* tsv)
    {
        static string[] List(string[] f, int i) => f.Length > i ? f[i].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [];
        var book = Lang.Rows(N.S(tsv) ?? "").Where(f => f.Length >= 2).GroupBy(f => f[0])
            .ToDictionary(g => g.Key, g => (string.Join("; ", g.Select(f => f[1])), g.SelectMany(f => List(f, 2)).ToArray(), g.SelectMany(f => List(f, 3)).ToArray()));
        lock (Lang.Gate) Lang.Books[N.S(id) ?? ""] = book;
        return (nuint)book.Count;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_dict_lookup_json")]
    static sbyte* Lookup(sbyte* id, sbyte* word)
    {
        lock (Lang.Gate)
            return Lang.Books.TryGetValue(N.S(id) ?? "", out var book) && book.TryGetValue(N.S(word) ?? "", out var entry)
                ? N.Json(new JsonArray(entry.Meaning.Split("; ").Select(m => (JsonNode)new JsonObject { ["word"] = N.S(word), ["meaning"] = m }).ToArray()))
                : N.Str("[]");
    }

    static sbyte* Thesaurus(sbyte* word, bool antonyms)
    {
        lock (Lang.Gate)
            return Lang.Books.TryGetValue("ko", out var ko) && ko.TryGetValue(N.S(word) ?? "", out var entry)
                ? N.Json(new JsonArray((antonyms ? entry.Antonyms : entry.Synonyms).Select(w => (JsonNode)w).ToArray()))
                : N.Str("[]");
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_thesaurus_json")] static sbyte* ThesaurusJson(sbyte* word) => Thesaurus(word, false);
    [UnmanagedCallersOnly(EntryPoint = "xhwp_thesaurus_antonyms_json")] static sbyte* AntonymsJson(sbyte* word) => Thesaurus(word, true);
}
