// A plain stand-in for the xhwp engine: the editor commands that XHwp.Core names, on the plain
// document model, the clipboard and the outline. The command ids it knows:
//   WordGotoHeader, WordGotoFooter, WordHeaderFooterGallery {Target: "header"|"footer", Text}
//   WordFieldInsert {Instruction, Result}, WordFieldUpdate (DATE \@ "fmt", MERGEFIELD name)
//   WordMergeCheck / WordMergePreview {Record} / WordMergeFinish {Excluded}, with {Columns, Records}:
//   the editor keeps the last source a body gave, and Finish merges its records less the excluded
//   WordHyphenation {Auto}, WordThemeEffects {Design}
// and those of Review.cs. Any other id answers ok: false.
using System.Globalization;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using XHwp.Core.Native;

namespace XHwpStub;

sealed partial class Editor
{
    /// <summary>A field: where its result stands in the body, and its instruction.</summary>
    public sealed class Field { public uint Para, Off, Len; public required string Instruction; public Field Copy() => (Field)MemberwiseClone(); }
    public readonly List<Field> Fields = [];
    public readonly JsonObject Settings = new() { ["auto"] = false, ["design"] = "soft" };
    JsonObject _mergeSource = [];

    static XhwpPos Sub(ushort cell) { var p = new XhwpPos { depth = 1 }; p.path[0] = new XhwpCellStep { cell = cell }; return p; }

    public static readonly Dictionary<string, string[]> Schemas = new()
    {
        ["WordGotoHeader"] = [], ["WordGotoFooter"] = [], ["WordHeaderFooterGallery"] = ["Target", "Text"],
        ["WordFieldInsert"] = ["Instruction", "Result", "DateTime"], ["WordFieldUpdate"] = ["DateTime"],
        ["WordMergeCheck"] = ["Columns", "Records"], ["WordMergePreview"] = ["Columns", "Records", "Record"],
        ["WordMergeFinish"] = ["Columns", "Records", "Excluded", "Sort"],
        ["WordHyphenation"] = ["Auto"], ["WordThemeEffects"] = ["Design"],
    };

    public JsonObject Command(string id, XhwpCmdCtx ctx, JsonObject p)
    {
        var caret = ctx.caret;
        switch (id)
        {
            case "WordGotoHeader" or "WordGotoFooter":
            {
                var cell = id == "WordGotoHeader" ? Doc.HeaderCell : Doc.FooterCell;
                Doc.Subs.TryAdd((0, 0, cell), [""]);
                return Result(true, false, Sub(cell));
            }
            case "WordHeaderFooterGallery":
            {
                var cell = (string?)p["Target"] == "footer" ? Doc.FooterCell : Doc.HeaderCell;
                var lines = ((string?)p["Text"] ?? "").Split('\n').ToList();
                var made = Mutate("gallery", default, () =>
                {
                    bool fresh = !Doc.Subs.ContainsKey((0, 0, cell));
                    if (fresh) Doc.Body[0] = "\u0010" + Doc.Body[0]; // the header/footer control stands in the first paragraph
                    Doc.Subs[(0, 0, cell)] = lines;
                    return fresh;
                });
                if (made && caret.depth == 0 && caret.para == 0) caret.off++;
                return Result(true, true, caret);
            }
            case "WordFieldInsert":
            {
                if (ReadOnly) return ReadOnlyAnswer;
                var instruction = ((string?)p["Instruction"] ?? "").Trim();
                if (instruction.Length == 0) return Result(false, false, message: "필드 코드가 없습니다.");
                var result = (string?)p["Result"] is { Length: > 0 } r ? r : FieldResult(instruction, p);
                var at = Clamp(caret);
                if (at.depth != 0) return Result(false, false, message: "필드는 본문에만 넣을 수 있습니다.");
                var end = Mutate("field", at, () => Replace(at, at, result))!.Value;
                Fields.Add(new Field { Para = at.para, Off = at.off, Len = (uint)result.Length, Instruction = instruction });
                return Result(true, true, end);
            }
            case "WordFieldUpdate":
            {
                int n = UpdateFields(f => FieldResult(f.Instruction, p));
                return Result(true, n > 0, caret, data: new JsonObject { ["updated"] = n });
            }
            case "WordMergeCheck":
            {
                var columns = Columns(Source(p));
                var missing = MergeNames().Where(n => !columns.Contains(n)).Distinct().Select(n => (JsonNode)n).ToArray();
                return Result(true, false, caret, data: new JsonObject
                {
                    ["ok"] = missing.Length == 0, ["missing_columns"] = new JsonArray(missing), ["unmatched_parts"] = new JsonArray(),
                });
            }
            case "WordMergePreview":
            {
                var source = Source(p);
                var records = source["Records"] as JsonArray ?? [];
                int record = (int)N.Num(p["Record"]);
                var columns = Columns(source);
                int n = UpdateFields(f => MergeName(f.Instruction) is { } name
                    ? record > 0 && record <= records.Count ? Value(columns, records[record - 1], name) : $"«{name}»"
                    : null);
                return Result(true, n > 0, caret, data: new JsonObject { ["record"] = record > 0 && record <= records.Count ? record : 0, ["records"] = records.Count });
            }
            case "WordMergeFinish":
            {
                var records = Source(p)["Records"] as JsonArray ?? [];
                var excluded = (p["Excluded"] as JsonArray ?? []).Select(x => (int)N.Num(x)).ToHashSet();
                return Result(true, false, caret, data: new JsonObject { ["records"] = Enumerable.Range(0, records.Count).Count(i => !excluded.Contains(i)) });
            }
            case "WordHyphenation":
                Settings["auto"] = p["Auto"] is JsonValue v && v.TryGetValue<bool>(out var on) ? on : !(bool)Settings["auto"]!;
                return Result(true, true, caret, data: new JsonObject { ["auto"] = Settings["auto"]!.DeepClone() });
            case "WordThemeEffects":
                Settings["design"] = (string?)p["Design"] ?? "soft";
                return Result(true, true, caret, data: new JsonObject { ["design"] = Settings["design"]!.DeepClone() });
        }
        return ReviewCommand(id, ctx, p) ?? Result(false, false, message: $"알 수 없는 명령입니다: {id}");
    }

    /// <summary>The merge source: the Columns and Records a body gives, kept for the merge commands after it.</summary>
    JsonObject Source(JsonObject p)
    {
        if (p["Columns"] != null || p["Records"] != null)
            _mergeSource = new JsonObject { ["Columns"] = p["Columns"]?.DeepClone(), ["Records"] = p["Records"]?.DeepClone() };
        return _mergeSource;
    }

    static string? MergeName(string instruction) =>
        Regex.Match(instruction, @"^MERGEFIELD\s+""?([^""\s]+)""?", RegexOptions.IgnoreCase) is { Success: true } m ? m.Groups[1].Value : null;

    IEnumerable<string> MergeNames() => Fields.Select(f => MergeName(f.Instruction)).OfType<string>();

    static List<string> Columns(JsonObject p) =>
        (p["Columns"] as JsonArray ?? []).Select(c => c is JsonObject o ? (string?)o["name"] ?? "" : (string?)c ?? "").ToList();

    static string Value(List<string> columns, JsonNode? record, string name)
    {
        int i = columns.IndexOf(name);
        return record switch
        {
            JsonArray a when i >= 0 && i < a.Count => (string?)a[i] ?? "",
            JsonObject o => (string?)o[name] ?? "",
            _ => "",
        };
    }

    static string FieldResult(string instruction, JsonObject p)
    {
        if (Regex.Match(instruction, @"^DATE(?:\s+\\@\s+""([^""]*)"")?", RegexOptions.IgnoreCase) is { Success: true } d)
        {
            var now = DateTime.TryParse((string?)p["DateTime"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : DateTime.Now;
            return now.ToString(d.Groups[1].Success ? d.Groups[1].Value : "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        return MergeName(instruction) is { } name ? $"«{name}»" : instruction;
    }

    /// <summary>Gives each field the result that <paramref name="result"/> answers (null keeps it) and
    /// answers how many it updated.</summary>
    int UpdateFields(Func<Field, string?> result)
    {
        var fresh = Fields.Select(f => (f, r: result(f))).Where(x => x.r != null && Doc.Text(Pos(x.f.Para, 0)) is { } t && x.f.Off + x.f.Len <= t.Length).ToList();
        if (fresh.Count == 0) return 0;
        Mutate("fields", default, () =>
        {
            foreach (var (f, r) in fresh.OrderByDescending(x => (x.f.Para, x.f.Off)))
            {
                var (para, off) = (f.Para, f.Off);
                Replace(Pos(para, off), Pos(para, off + f.Len), r!);
                (f.Para, f.Off, f.Len) = (para, off, (uint)r!.Length);
            }
            return 0;
        });
        return fresh.Count;
    }

    static XhwpPos Pos(uint para, uint off) => new() { para = para, off = off };

    public string ContainerKind(in XhwpPos p) => p.depth == 0 ? "body" : p.path[0].cell switch
    {
        Doc.HeaderCell => "header", Doc.FooterCell => "footer", Doc.MemoCell => "memo", _ => "body",
    };

    // ---- clipboard ----

    public JsonObject Fragment(XhwpPos a, XhwpPos b) =>
        new() { ["paragraphs"] = new JsonArray(RangeText(a, b).Split('\n').Select(t => (JsonNode)t).ToArray()) };

    public JsonObject Formats(XhwpPos a, XhwpPos b)
    {
        var paras = RangeText(a, b).Split('\n');
        return new JsonObject
        {
            ["text"] = string.Join("\r\n", paras),
            ["html"] = string.Concat(paras.Select(t => $"<p>{WebUtility.HtmlEncode(t)}</p>")),
            ["rtf"] = @"{\rtf1\ansi " + string.Join(@"\par ", paras.Select(Rtf)) + "}",
        };
    }

    static string Rtf(string t) => string.Concat(t.Select(c => c switch
    {
        '\\' or '{' or '}' => "\\" + c,
        > (char)127 => $"\\u{(short)c}?",
        _ => c.ToString(),
    }));

    public XhwpPos? Paste(XhwpPos at, string text) => ReadOnly ? null : Mutate("paste", at, () => Replace(at, at, text));

    /// <summary>The text of HTML: a block element or a br ends a paragraph.</summary>
    public static string HtmlText(string html)
    {
        var body = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        body = Regex.Replace(body, @"\s*<br\s*/?>\s*|\s*</(p|div|li|h[1-6]|tr)>\s*", "\n", RegexOptions.IgnoreCase);
        body = Regex.Replace(body, @"<[^>]*>", "");
        return WebUtility.HtmlDecode(body).Trim('\n', '\r', ' ');
    }

    /// <summary>The text of RTF: \par ends a paragraph, \uN and \'hh give characters, control words and
    /// destinations ({\*…}, font and colour tables) are dropped.</summary>
    public static string RtfText(string rtf)
    {
        var sb = new StringBuilder();
        var skip = new Stack<bool>();
        bool skipping = false;
        for (int i = 0; i < rtf.Length; i++)
        {
            char c = rtf[i];
            if (c == '{') { skip.Push(skipping); continue; }
            if (c == '}') { skipping = skip.Count > 0 && skip.Pop(); continue; }
            if (c == '\\' && i + 1 < rtf.Length)
            {
                var m = Regex.Match(rtf[(i + 1)..], @"^(?:([a-z]+)(-?\d+)? ?|'([0-9a-fA-F]{2})|\*|(.))");
                i += m.Length;
                if (m.Groups[1].Success)
                {
                    var word = m.Groups[1].Value;
                    if (word is "fonttbl" or "colortbl" or "stylesheet" or "info" or "pict") skipping = true;
                    else if (!skipping && word is "par" or "line") sb.Append('\n');
                    else if (!skipping && word == "u") { sb.Append((char)(short)int.Parse(m.Groups[2].Value)); if (i + 1 < rtf.Length && rtf[i + 1] == '?') i++; }
                    else if (!skipping && word == "tab") sb.Append('\t');
                }
                else if (m.Groups[3].Success && !skipping) sb.Append((char)Convert.ToByte(m.Groups[3].Value, 16));
                else if (m.Value == "*") skipping = true;
                else if (m.Groups[4].Success && !skipping) sb.Append(m.Groups[4].Value);
                continue;
            }
            if (!skipping && c is not ('\r' or '\n')) sb.Append(c);
        }
        return sb.ToString().TrimEnd('\n');
    }

    // ---- outline ----

    /// <summary>A paragraph that starts with one to nine '#' and a space is a heading of that level.</summary>
    public JsonObject Outline()
    {
        var headings = new JsonArray();
        for (int i = 0; i < Doc.Body.Count; i++)
            if (Regex.Match(Doc.Body[i], @"^(#{1,9}) (.*)$") is { Success: true } m)
                headings.Add((JsonNode)new JsonObject
                {
                    ["id"] = i + 1, ["level"] = m.Groups[1].Length, ["text"] = m.Groups[2].Value, ["page"] = Doc.LineAt((uint)i, 0).Page + 1,
                });
        return new JsonObject { ["headings"] = headings };
    }
}

static unsafe partial class EditorExports
{
    [UnmanagedCallersOnly(EntryPoint = "xhwp_cmd_execute_json")]
    static byte CmdExecuteJson(XhwpEditor* e, sbyte* id, XhwpCmdCtx* ctx, sbyte* paramsJson, sbyte** result)
    {
        var r = E(e).Command(N.S(id) ?? "", *ctx, N.J(paramsJson) as JsonObject ?? []);
        *result = N.Json(r);
        return N.B((bool)r["ok"]!);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_cmd_schema_json")]
    static sbyte* CmdSchemaJson(sbyte* id) =>
        Editor.Schemas.TryGetValue(N.S(id) ?? "", out var keys)
            ? N.Json(new JsonObject { ["id"] = N.S(id), ["params"] = new JsonArray(keys.Select(k => (JsonNode)k).ToArray()) })
            : null;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_copy_json")]
    static sbyte* CopyJson(XhwpEditor* e, XhwpPos* a, XhwpPos* b) => N.Json(E(e).Fragment(*a, *b));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_copy_formats_json")]
    static sbyte* CopyFormatsJson(XhwpEditor* e, XhwpPos* a, XhwpPos* b) => N.Json(E(e).Formats(*a, *b));

    static byte Pasted(XhwpPos? end, XhwpPos* o)
    {
        if (end is not { } p) return 0;
        *o = p;
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_paste_json")]
    static byte PasteJson(XhwpEditor* e, XhwpPos* at, sbyte* json, XhwpPos* o) =>
        N.J(json)?["paragraphs"] is JsonArray paras
            ? Pasted(E(e).Paste(*at, string.Join("\n", paras.Select(p => (string?)p ?? ""))), o) : (byte)0;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_paste_html")]
    static byte PasteHtml(XhwpEditor* e, XhwpPos* at, sbyte* html, XhwpPos* o) => Pasted(E(e).Paste(*at, Editor.HtmlText(N.S(html) ?? "")), o);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_paste_rtf")]
    static byte PasteRtf(XhwpEditor* e, XhwpPos* at, sbyte* rtf, XhwpPos* o) => Pasted(E(e).Paste(*at, Editor.RtfText(N.S(rtf) ?? "")), o);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_container_kind")]
    static sbyte* ContainerKind(XhwpEditor* e, XhwpPos* p) => N.Str(E(e).ContainerKind(*p));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_word_outline_json")]
    static sbyte* WordOutlineJson(XhwpEditor* e) => N.Json(E(e).Outline());
}
