// A plain stand-in for the xhwp engine: review (memos, tracked changes, bookmarks, version history),
// live editing ops, pictures and the editor's view state. XHwp.Core lists, moves and deletes memos,
// bookmarks and pictures, but makes them through commands; the ids, after the host's Word actions:
//   WordNewComment {Text, Author, DateTime}: a memo over the selection, anchored by a U+FFFC at its end
//   WordBookmark {Name, Remove}: a bookmark at the caret
//   WordInsertPicture {Data (base64) | Path, Link: "abs"|"rel", Width, Height}: an embedded or linked picture
//   WordTrackForEveryone / WordTrackJustMine / SBPaneTrackChange {Author, DateTime, On}: tracking on (or off)
//   WordReviewingPane: the report of changes and memos as {items: [{type, id, author, date, text, pos, end}]}
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwpStub;

sealed partial class Editor
{
    public sealed class Memo { public ulong Id; public uint Para; public XhwpPos Start; public required string Author, Date; public Memo Copy() => (Memo)MemberwiseClone(); }
    public sealed class Picture { public uint Para; public ushort Ctrl, Bin; public int X, Y, W, H; }
    public sealed class Bin { public ushort Id; public byte[]? Data; public string? Abs, Rel; public unsafe byte* Native; }

    public readonly List<Memo> Memos = [];
    public readonly List<(string Name, XhwpPos At)> Bookmarks = [];
    public readonly List<JsonObject> Changes = [];
    public readonly List<Picture> Pictures = [];
    public readonly List<Bin> Bins = [];
    public readonly List<(ulong Number, string Date, string Desc, byte[] Bytes)> History = [];
    public bool AutoHistory;
    (string Author, string Date)? _tracking;
    ulong _nextId = 1, _client;
    bool _collab, _applying;
    readonly JsonArray _ops = [];

    /// <summary>The review state (and the fields' places) that undo and redo restore with the text.</summary>
    public sealed record ReviewState(List<Memo> Memos, List<(string Name, XhwpPos At)> Bookmarks, List<JsonObject> Changes, List<Field> Fields);

    ReviewState Kept() => new([.. Memos.Select(m => m.Copy())], [.. Bookmarks], [.. Changes.Select(c => (JsonObject)c.DeepClone())], [.. Fields.Select(f => f.Copy())]);

    void Restore(ReviewState r)
    {
        Memos.Clear(); Memos.AddRange(r.Memos);
        Bookmarks.Clear(); Bookmarks.AddRange(r.Bookmarks);
        Changes.Clear(); Changes.AddRange(r.Changes);
        Fields.Clear(); Fields.AddRange(r.Fields);
    }

    /// <summary>Where a body position stands once [a, b) has become text that ends at end: before the
    /// edit it stays, inside the removed text it goes to a, after it it moves with the text's end.
    /// A position that stands <paramref name="after"/> its place (a memo's anchor and start, a field's
    /// start) also moves past text inserted right at it.</summary>
    static XhwpPos Follow(XhwpPos p, XhwpPos a, XhwpPos b, XhwpPos end, bool after = false)
    {
        bool inserted = after && !Before(a, b);
        if (p.depth != 0 || (inserted ? Before(p, a) : !Before(a, p))) return p;
        if (Before(p, b)) return a;
        if (p.para == b.para) p.off = p.off - b.off + end.off;
        p.para = p.para - b.para + end.para;
        return p;
    }

    /// <summary>Changes the memos (their paragraphs, or which there are) and keys each remaining memo's
    /// body anew: a memo body's key is its memo's paragraph and place among that paragraph's memos.</summary>
    void Rekey(Action change)
    {
        var lists = Memos.ToDictionary(m => m, MemoList);
        foreach (var m in Memos) Doc.Subs.Remove((m.Para, MemoCtrl(m), Doc.MemoCell));
        change();
        foreach (var m in Memos) Doc.Subs[(m.Para, MemoCtrl(m), Doc.MemoCell)] = lists[m];
    }

    /// <summary>Memos (with their bodies' keys), bookmarks, tracked changes and fields follow an edit of the body.</summary>
    partial void Moving(XhwpPos a, XhwpPos b, XhwpPos end)
    {
        var anchors = Memos.Select(m => Follow(Start(m), a, b, end, true).para).ToList();
        Rekey(() => { for (int i = 0; i < Memos.Count; i++) (Memos[i].Para, Memos[i].Start) = (anchors[i], Follow(Memos[i].Start, a, b, end, true)); });
        for (int i = 0; i < Bookmarks.Count; i++) Bookmarks[i] = (Bookmarks[i].Name, Follow(Bookmarks[i].At, a, b, end));
        foreach (var c in Changes) (c["pos"], c["end"]) = (N.Json(Follow(N.Pos(c["pos"]), a, b, end)), N.Json(Follow(N.Pos(c["end"]), a, b, end)));
        foreach (var f in Fields)
        {
            var (s, e) = (Follow(Pos(f.Para, f.Off), a, b, end, true), Follow(Pos(f.Para, f.Off + f.Len), a, b, end));
            (f.Para, f.Off, f.Len) = (s.para, s.off, s.para == e.para && Before(s, e) ? e.off - s.off : 0);
        }
    }

    static string Now(JsonObject p) => (string?)p["DateTime"] ?? DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);

    List<string> MemoList(Memo m) => Doc.Subs[(m.Para, MemoCtrl(m), Doc.MemoCell)];
    ushort MemoCtrl(Memo m) => (ushort)Memos.Where(x => x.Para == m.Para).ToList().IndexOf(m);

    JsonObject? ReviewCommand(string id, XhwpCmdCtx ctx, JsonObject p)
    {
        var caret = ctx.caret;
        switch (id)
        {
            case "WordNewComment":
            {
                var (a, b) = (Clamp(ctx.anchor), Clamp(caret));
                if (a.depth != 0 || b.depth != 0) return Result(false, false, message: "메모는 본문에만 넣을 수 있습니다.");
                if (b.para < a.para || (b.para == a.para && b.off < a.off)) (a, b) = (b, a);
                var memo = new Memo { Id = _nextId++, Para = b.para, Start = a, Author = (string?)p["Author"] ?? Environment.UserName, Date = Now(p) };
                var end = Mutate("memo", b, () =>
                {
                    var e = Replace(b, b, "\uFFFC");
                    Memos.Add(memo);
                    Doc.Subs[(memo.Para, MemoCtrl(memo), Doc.MemoCell)] = [(string?)p["Text"] ?? ""];
                    return e;
                });
                return Result(true, true, end, data: new JsonObject { ["id"] = memo.Id });
            }
            case "WordBookmark":
            {
                var name = (string?)p["Name"] ?? "";
                if (name.Length == 0) return Result(false, false, message: "책갈피 이름이 없습니다.");
                Mutate("bookmark", caret, () =>
                {
                    Bookmarks.RemoveAll(x => x.Name == name);
                    if (p["Remove"] is not JsonValue r || !r.GetValue<bool>()) Bookmarks.Add((name, Clamp(caret)));
                    return 0;
                });
                return Result(true, true, caret);
            }
            case "WordInsertPicture":
            {
                var at = Clamp(caret);
                var bin = new Bin { Id = (ushort)(Bins.Count + 1) };
                var path = (string?)p["Path"];
                switch ((string?)p["Link"])
                {
                    case "abs" when path != null: bin.Abs = path; break;
                    case "rel" when path != null: bin.Rel = path; break;
                    default:
                        try { bin.Data = p["Data"] is { } d ? Convert.FromBase64String((string)d!) : path != null ? File.ReadAllBytes(path) : null; }
                        catch (Exception ex) when (ex is FormatException or IOException) { bin.Data = null; }
                        if (bin.Data is not { Length: > 0 }) return Result(false, false, message: "그림을 읽을 수 없습니다.");
                        break;
                }
                Bins.Add(bin);
                var line = Doc.LineAt(at.para, 0);
                var pic = new Picture
                {
                    Para = at.para, Ctrl = (ushort)Pictures.Count(x => x.Para == at.para), Bin = bin.Id,
                    X = Doc.BodyX, Y = line.Y, W = (int)(N.Num(p["Width"]) is > 0 and var w ? w : 14173), H = (int)(N.Num(p["Height"]) is > 0 and var h ? h : 14173),
                };
                Mutate("picture", at, () => { Pictures.Add(pic); return 0; });
                return Result(true, true, at, data: new JsonObject { ["bin"] = bin.Id, ["ctrl"] = pic.Ctrl });
            }
            case "WordTrackForEveryone" or "WordTrackJustMine" or "SBPaneTrackChange":
                _tracking = p["On"] is JsonValue on && !on.GetValue<bool>() ? null : ((string?)p["Author"] ?? Environment.UserName, Now(p));
                return Result(true, false, caret, data: new JsonObject { ["on"] = _tracking != null });
            case "WordReviewingPane":
            {
                var items = new JsonArray(Changes.Select(c => c.DeepClone()).ToArray());
                foreach (var m in Memos)
                {
                    var end = Start(m);
                    items.Add((JsonNode)new JsonObject
                    {
                        ["type"] = "comment", ["id"] = m.Id, ["author"] = m.Author, ["date"] = m.Date,
                        ["text"] = string.Join("\n", MemoList(m)), ["pos"] = N.Json(m.Start), ["end"] = N.Json(end),
                    });
                }
                return Result(true, false, caret, data: new JsonObject { ["items"] = items });
            }
        }
        return null;
    }

    /// <summary>Where a memo's anchor (its U+FFFC) stands now: the first at or after its start.</summary>
    XhwpPos Start(Memo m)
    {
        var p = m.Start;
        var text = Doc.Text(Pos(m.Para, 0)) ?? "";
        p.para = m.Para;
        int i = text.IndexOf('\uFFFC', m.Start.para == m.Para ? (int)Math.Min(m.Start.off, (uint)text.Length) : 0);
        p.off = (uint)Math.Max(0, i);
        return p;
    }

    public bool DeleteMemo(ulong id)
    {
        if (Memos.FirstOrDefault(m => m.Id == id) is not { } memo) return false;
        var at = Start(memo);
        Mutate("memo", at, () =>
        {
            Rekey(() => Memos.Remove(memo));
            var end = at; end.off++;
            if (Doc.Text(at) is { } t && at.off < t.Length && t[(int)at.off] == '\uFFFC') Replace(at, end, "");
            return 0;
        });
        return true;
    }

    partial void Track(XhwpPos a, XhwpPos end, string inserted, string removed)
    {
        if (_tracking is not var (author, date) || a.depth != 0) return;
        if (removed.Length > 0)
            Changes.Add(new JsonObject { ["type"] = "delete", ["id"] = _nextId++, ["author"] = author, ["date"] = date, ["text"] = removed, ["pos"] = N.Json(a), ["end"] = N.Json(a) });
        if (inserted.Length > 0)
            Changes.Add(new JsonObject { ["type"] = "insert", ["id"] = _nextId++, ["author"] = author, ["date"] = date, ["text"] = inserted, ["pos"] = N.Json(a), ["end"] = N.Json(end) });
    }

    // ---- history ----

    partial void OnSaved(byte[] plain)
    {
        if (!AutoHistory) return;
        var n = History.Count == 0 ? 1 : History[^1].Number + 1;
        History.Add((n, DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture), "", plain));
    }

    public JsonObject HistoryJson() => new()
    {
        ["auto"] = AutoHistory,
        ["versions"] = new JsonArray(History.Select(h => (JsonNode)new JsonObject
        {
            ["number"] = h.Number, ["date"] = h.Date, ["desc"] = h.Desc, ["size"] = h.Bytes.Length,
        }).ToArray()),
    };

    // ---- live ops ----

    public void CollabStart(ulong client) { _collab = true; _client = client; _ops.Clear(); }
    public void CollabStop() { _collab = false; _ops.Clear(); }

    /// <summary>Each change of the body while live, as one splice of paragraphs.</summary>
    partial void OnCommitted(Doc before)
    {
        if (!_collab || _applying) return;
        var (a, b) = (before.Body, Doc.Body);
        int p = 0;
        while (p < a.Count && p < b.Count && a[p] == b[p]) p++;
        int q = 0;
        while (q < a.Count - p && q < b.Count - p && a[^(q + 1)] == b[^(q + 1)]) q++;
        if (p == a.Count && p == b.Count) return;
        _ops.Add((JsonNode)new JsonObject
        {
            ["client"] = _client, ["op"] = "splice", ["at"] = p, ["del"] = a.Count - p - q,
            ["ins"] = new JsonArray(b.Skip(p).Take(b.Count - p - q).Select(t => (JsonNode)t).ToArray()),
        });
    }

    public string TakeOps() { var s = _ops.ToJsonString(); _ops.Clear(); return s; }

    public int ApplyOps(JsonArray ops)
    {
        int n = 0;
        _applying = true;
        try
        {
            foreach (var op in ops.OfType<JsonObject>())
            {
                int at = (int)N.Num(op["at"]), del = (int)N.Num(op["del"]);
                var ins = (op["ins"] as JsonArray ?? []).Select(x => (string?)x ?? "").ToList();
                if ((string?)op["op"] != "splice" || at < 0 || del < 0 || at + del > Doc.Body.Count) continue;
                Mutate("remote", Pos((uint)at, 0), () =>
                {
                    Doc.Body.RemoveRange(at, del);
                    Doc.Body.InsertRange(at, ins);
                    if (Doc.Body.Count == 0) Doc.Body.Add("");
                    return 0;
                });
                n++;
            }
        }
        finally { _applying = false; }
        return n;
    }

    // ---- pictures ----

    partial void DisplayExtra(DlWriter w, int page)
    {
        foreach (var pic in Pictures)
            if (Doc.LineAt(pic.Para, 0).Page == page) w.Image(pic.X, pic.Y, pic.W, pic.H, pic.Bin);
    }

    public Picture? PictureOf(in XhwpPos para, ushort ctrl) { var p = para.para; return Pictures.FirstOrDefault(x => x.Para == p && x.Ctrl == ctrl); }

    public JsonObject FieldCodes() => new()
    {
        ["fields"] = new JsonArray(Fields.Select(f => (JsonNode)new JsonObject
        {
            ["instruction"] = f.Instruction, ["result"] = Doc.Text(Pos(f.Para, 0)) is { } t && f.Off + f.Len <= t.Length ? t.Substring((int)f.Off, (int)f.Len) : "",
            ["pos"] = N.Json(Pos(f.Para, f.Off)),
        }).ToArray()),
    };

    /// <summary>The document in the plain form with each field showing its code instead of its result.</summary>
    public byte[] FieldPreview()
    {
        var body = Doc.Body.ToList();
        foreach (var f in Fields.OrderByDescending(f => (f.Para, f.Off)))
            if (f.Para < body.Count && f.Off + f.Len <= body[(int)f.Para].Length)
                body[(int)f.Para] = body[(int)f.Para][..(int)f.Off] + "{ " + f.Instruction + " }" + body[(int)f.Para][(int)(f.Off + f.Len)..];
        return Encoding.UTF8.GetBytes(string.Join("\n", body) + "\n");
    }
}

static unsafe partial class EditorExports
{
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_memos_json")]
    static sbyte* MemosJson(XhwpEditor* e)
    {
        var ed = E(e);
        return N.Json(new JsonArray(ed.Memos.Select(m => (JsonNode)new JsonObject
        {
            ["id"] = m.Id, ["author"] = m.Author, ["date"] = m.Date, ["text"] = string.Join("\n", ed.Doc.Subs.GetValueOrDefault((m.Para, (ushort)ed.Memos.Where(x => x.Para == m.Para).ToList().IndexOf(m), Doc.MemoCell)) ?? []),
        }).ToArray()));
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_memo_count")] static uint MemoCount(XhwpEditor* e) => (uint)E(e).Memos.Count;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_memo_delete")] static byte MemoDelete(XhwpEditor* e, ulong id) => N.B(E(e).DeleteMemo(id));

    /// <summary>Each memo's box beside the paper, at its anchor's line.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_memo_boxes_json")]
    static sbyte* MemoBoxesJson(XhwpEditor* e)
    {
        var ed = E(e);
        return N.Json(new JsonArray(ed.Memos.Select(m => ed.Doc.LineAt(m.Para, 0) is var l ? (JsonNode)new JsonObject
        {
            ["id"] = m.Id, ["page"] = l.Page, ["x"] = Doc.PaperW + 1000, ["y"] = l.Y, ["w"] = 20000, ["h"] = Doc.LineH,
        } : null).ToArray()));
    }

    /// <summary>A memo's range: both ends at its start, where XHwp.Core looks for its anchor.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_node_range")]
    static byte NodeRange(XhwpEditor* e, ulong id, XhwpPos* a, XhwpPos* b)
    {
        if (E(e).Memos.FirstOrDefault(m => m.Id == id) is not { } memo) return 0;
        *a = *b = memo.Start;
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_changes_json")]
    static sbyte* ChangesJson(XhwpEditor* e) => N.Json(new JsonArray(E(e).Changes.Select(c => c.DeepClone()).ToArray()));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_bookmarks_json")]
    static sbyte* BookmarksJson(XhwpEditor* e) =>
        N.Json(new JsonArray(E(e).Bookmarks.Select(b => (JsonNode)new JsonObject { ["name"] = b.Name, ["pos"] = N.Json(b.At) }).ToArray()));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_history_json")] static sbyte* HistoryJson(XhwpEditor* e) => N.Json(E(e).HistoryJson());

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_history_set_auto")]
    static byte HistorySetAuto(XhwpEditor* e, byte on) { E(e).AutoHistory = on != 0; return 1; }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_history_version")]
    static byte* HistoryVersion(XhwpEditor* e, ulong n, nuint* len) =>
        E(e).History.FirstOrDefault(h => h.Number == n) is { Bytes: { } b } ? N.Bytes(b, len) : null;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_history_delete")]
    static byte HistoryDelete(XhwpEditor* e, ulong n) => N.B(E(e).History.RemoveAll(h => h.Number == n) > 0);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_history_set_desc")]
    static byte HistorySetDesc(XhwpEditor* e, ulong n, sbyte* desc)
    {
        var h = E(e).History;
        int i = h.FindIndex(x => x.Number == n);
        if (i < 0) return 0;
        h[i] = h[i] with { Desc = N.S(desc) ?? "" };
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_collab_start")] static void CollabStart(XhwpEditor* e, ulong client) => E(e).CollabStart(client);
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_collab_stop")] static void CollabStop(XhwpEditor* e) => E(e).CollabStop();
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_take_ops_json")] static sbyte* TakeOpsJson(XhwpEditor* e) => N.Str(E(e).TakeOps());

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_apply_ops_json")]
    static int ApplyOpsJson(XhwpEditor* e, sbyte* ops) => N.J(ops) is JsonArray a ? E(e).ApplyOps(a) : 0;

    // ---- pictures and objects ----

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_objects_json")]
    static sbyte* ObjectsJson(XhwpEditor* e, uint page)
    {
        var ed = E(e);
        return N.Json(new JsonArray(ed.Pictures.Where(p => ed.Doc.LineAt(p.Para, 0).Page == page).Select(p => (JsonNode)new JsonObject
        {
            ["para"] = N.Json(new XhwpPos { para = p.Para }), ["ctrl"] = p.Ctrl, ["kind"] = "picture",
            ["x"] = p.X, ["y"] = p.Y, ["w"] = p.W, ["h"] = p.H, ["inline"] = false, ["rotation"] = 0, ["bin"] = p.Bin,
        }).ToArray()));
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_object_at")]
    static byte ObjectAt(XhwpEditor* e, uint page, int x, int y, XhwpPos* para, ushort* ctrl)
    {
        var ed = E(e);
        if (ed.Pictures.LastOrDefault(p => ed.Doc.LineAt(p.Para, 0).Page == page && x >= p.X && x < p.X + p.W && y >= p.Y && y < p.Y + p.H) is not { } hit) return 0;
        *para = new XhwpPos { para = hit.Para };
        *ctrl = hit.Ctrl;
        return 1;
    }

    /// <summary>mask bit 0 moves the box by the offsets, bit 1 sizes it.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_object_geometry")]
    static byte ObjectGeometry(XhwpEditor* e, XhwpPos* para, ushort ctrl, uint mask, int horz, int vert, int w, int h)
    {
        var ed = E(e);
        if (ed.PictureOf(*para, ctrl) is not { } pic) return 0;
        ed.Mutate("object", *para, () =>
        {
            if ((mask & 1) != 0) { pic.X = Doc.BodyX + horz; pic.Y = ed.Doc.LineAt(pic.Para, 0).Y + vert; }
            if ((mask & 2) != 0 && w > 0 && h > 0) { pic.W = w; pic.H = h; }
            return 0;
        });
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_delete_control")]
    static byte DeleteControl(XhwpEditor* e, XhwpPos* para, ushort ctrl, XhwpPos* caret)
    {
        var ed = E(e);
        if (ed.PictureOf(*para, ctrl) is not { } pic) return 0;
        ed.Mutate("object", *para, () =>
        {
            ed.Pictures.Remove(pic);
            foreach (var p in ed.Pictures.Where(p => p.Para == pic.Para && p.Ctrl > ctrl)) p.Ctrl--;
            return 0;
        });
        *caret = ed.Clamp(new XhwpPos { para = para->para });
        return 1;
    }

    /// <summary>Embedded bytes, kept by the editor (XHwp.Core does not free them).</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_bin_data")]
    static byte* BinData(XhwpEditor* e, ushort id, nuint* len)
    {
        if (E(e).Bins.FirstOrDefault(b => b.Id == id) is not { Data: { } data } bin) { *len = 0; return null; }
        if (bin.Native == null) bin.Native = N.Bytes(data, len);
        *len = (nuint)data.Length;
        return bin.Native;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_bin_list_json")]
    static sbyte* BinListJson(XhwpEditor* e) => N.Json(new JsonArray(E(e).Bins.Select(b => (JsonNode)new JsonObject
    {
        ["id"] = b.Id, ["kind"] = b.Data != null ? 1 : 0, ["link_abs"] = b.Abs, ["link_rel"] = b.Rel, ["size"] = b.Data?.Length ?? 0,
    }).ToArray()));

    /// <summary>The plain document has no tables.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_cell_at")]
    static byte CellAt(XhwpEditor* e, uint page, int x, int y, XhwpCell* o) => 0;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_cell_rects")]
    static nuint CellRects(XhwpEditor* e, XhwpPos* table, ushort ctrl, ushort r0, ushort c0, ushort r1, ushort c1, XhwpRect* o, nuint cap) => 0;

    // ---- view state the host sets and reads back ----

    static void Keep(XhwpEditor* e, string key, JsonNode? value) => E(e).View[key] = value;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_set_ux_json")]
    static byte SetUxJson(XhwpEditor* e, sbyte* patch)
    {
        if (N.J(patch) is not JsonObject o) return 0;
        var ux = E(e).View["ux"] as JsonObject ?? [];
        foreach (var (k, v) in o) ux[k] = v?.DeepClone();
        E(e).View["ux"] = ux;
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_ux_json")] static sbyte* UxJson(XhwpEditor* e) => N.Json(E(e).View["ux"] ?? new JsonObject());
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_set_edit_target")] static void SetEditTarget(XhwpEditor* e, uint t, uint sec, uint i) => Keep(e, "edit_target", new JsonArray(t, sec, i));
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_set_view_flags")] static void SetViewFlags(XhwpEditor* e, uint flags) => Keep(e, "view_flags", flags);
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_set_print_skip")] static void SetPrintSkip(XhwpEditor* e, uint mask) => Keep(e, "print_skip", mask);
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_set_memo_view")] static void SetMemoView(XhwpEditor* e, byte on) => Keep(e, "memo_view", on != 0);
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_set_memo_header")] static void SetMemoHeader(XhwpEditor* e, int h) => Keep(e, "memo_header", h);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_set_track_display")]
    static byte SetTrackDisplay(XhwpEditor* e, sbyte* json) { if (N.J(json) is not { } j) return 0; Keep(e, "track_display", j); return 1; }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_track_display_json")] static sbyte* TrackDisplayJson(XhwpEditor* e) => N.Json(E(e).View["track_display"] ?? new JsonObject());

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_set_hanja_reading")]
    static byte SetHanjaReading(XhwpEditor* e, sbyte* json) { if (N.J(json) is not { } j) return 0; Keep(e, "hanja_reading", j); return 1; }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_hanja_reading_json")] static sbyte* HanjaReadingJson(XhwpEditor* e) => N.Json(E(e).View["hanja_reading"] ?? new JsonObject());

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_distribution_json")] static sbyte* DistributionJson(XhwpEditor* e) => null;
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_privacy_has_password")] static byte PrivacyHasPassword(XhwpEditor* e) => 0;
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_bib_sources_json")] static sbyte* BibSourcesJson(XhwpEditor* e) => N.Str("[]");

    /// <summary>Cross-reference targets: "headings" (the outline) or "bookmarks".</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_xref_targets_json")]
    static sbyte* XrefTargetsJson(XhwpEditor* e, sbyte* kind) => N.S(kind) switch
    {
        "headings" => N.Json(E(e).Outline()["headings"]),
        "bookmarks" => N.Json(new JsonArray(E(e).Bookmarks.Select(b => (JsonNode)new JsonObject { ["name"] = b.Name, ["pos"] = N.Json(b.At) }).ToArray())),
        _ => N.Str("[]"),
    };

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_print_setup_json")]
    static sbyte* PrintSetupJson(XhwpEditor* e) => N.Json(new JsonObject
    {
        ["width"] = Doc.PaperW, ["height"] = Doc.PaperH, ["landscape"] = false, ["pages"] = E(e).Doc.PageCount,
        ["margins"] = new JsonObject { ["left"] = Doc.Left, ["right"] = Doc.Left, ["top"] = Doc.Top, ["bottom"] = Doc.Bottom, ["header"] = Doc.HeaderH, ["footer"] = Doc.FooterH },
    });

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_f9_json")] static sbyte* F9Json(XhwpEditor* e) => N.Json(E(e).FieldCodes());

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_word_field_preview")]
    static byte* WordFieldPreview(XhwpEditor* e, nuint* len, sbyte** err) => N.Bytes(E(e).FieldPreview(), len);
}
