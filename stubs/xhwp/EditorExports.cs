// A plain stand-in for the xhwp engine: document, layout and editor exports.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwpStub;

sealed class Layout(Doc doc, Fonts fonts) { public readonly Doc Doc = doc; public readonly Fonts Fonts = fonts; }

sealed class Snapshot(Doc doc) { public readonly Doc Doc = doc; }

static unsafe class DocExports
{
    [UnmanagedCallersOnly(EntryPoint = "xhwp_doc_open")]
    static XhwpDoc* Open(byte* data, nuint len, sbyte** err)
    {
        var d = Doc.Parse(N.Span(data, len), out var e);
        if (d == null) { N.Err(err, e!); return null; }
        return (XhwpDoc*)N.Handle(d);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_doc_free")]
    static void Free(XhwpDoc* d) => N.Free(d);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_doc_section_count")]
    static uint SectionCount(XhwpDoc* d) => 1;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_blank_hwpx")]
    static byte* BlankHwpx(nuint* len) => N.Bytes(Doc.Blank, len);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_layout")]
    static XhwpLayout* Lay(XhwpDoc* d, XhwpFonts* f) => (XhwpLayout*)N.Handle(new Layout(N.Get<Doc>(d), N.Get<Fonts>(f)));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_layout_free")]
    static void LayoutFree(XhwpLayout* l) => N.Free(l);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_layout_page_count")]
    static uint LayoutPageCount(XhwpLayout* l) => (uint)N.Get<Layout>(l).Doc.PageCount;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_layout_page_size")]
    static byte LayoutPageSize(XhwpLayout* l, uint page, int* w, int* h)
    {
        if (page >= N.Get<Layout>(l).Doc.PageCount) return 0;
        *w = Doc.PaperW; *h = Doc.PaperH;
        return 1;
    }

    /// <summary>The display list's font table has one font, the registry's first face.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_layout_font_face")]
    static uint LayoutFontFace(XhwpLayout* l, uint index) => index == 0 ? 0 : uint.MaxValue;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_layout_bytes")]
    static byte* LayoutBytes(XhwpLayout* l, nuint* len)
    {
        var lay = N.Get<Layout>(l);
        return N.Bytes(lay.Doc.Display(lay.Fonts.Family, 0, lay.Doc.PageCount - 1), len);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_is_encrypted")]
    static byte IsEncrypted(byte* data, nuint len) => N.B(Doc.IsLocked(N.Span(data, len)));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_snapshot_write")]
    static byte* SnapshotWrite(XhwpSnapshot* s, uint format, nuint* len, sbyte** err)
    {
        if (format > 1) { N.Err(err, $"형식 {format}은 쓸 수 없습니다."); return null; }
        return N.Bytes(N.Get<Snapshot>(s).Doc.Plain(), len);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_snapshot_free")]
    static void SnapshotFree(XhwpSnapshot* s) => N.Free(s);
}

static unsafe partial class EditorExports
{
    static Editor E(XhwpEditor* e) => N.Get<Editor>(e);

    static XhwpEditor* OpenEditor(ReadOnlySpan<byte> bytes, XhwpFonts* f, sbyte** err)
    {
        var d = Doc.Parse(bytes, out var e);
        if (d == null) { N.Err(err, e!); return null; }
        return (XhwpEditor*)N.Handle(new Editor(d, N.Get<Fonts>(f)));
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_open")]
    static XhwpEditor* Open(byte* data, nuint len, XhwpFonts* f, sbyte** err) => OpenEditor(N.Span(data, len), f, err);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_open_with")]
    static XhwpEditor* OpenWith(byte* data, nuint len, XhwpFonts* f, uint first, uint last, uint step, uint firstPages, sbyte** err) =>
        OpenEditor(N.Span(data, len), f, err);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_open_with_password")]
    static XhwpEditor* OpenWithPassword(byte* data, nuint len, sbyte* password, XhwpFonts* f, sbyte** err)
    {
        var bytes = N.Span(data, len);
        var pw = N.S(password) ?? "";
        if (!Doc.IsLocked(bytes)) return OpenEditor(bytes, f, err);
        if (Doc.Unlock(bytes, pw) is not { } plain) { N.Err(err, "암호가 맞지 않습니다."); return null; }
        var e = OpenEditor(plain, f, err);
        if (e != null) E(e).Password = pw;
        return e;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_free")]
    static void Free(XhwpEditor* e) => N.Free(e);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_page_count")]
    static uint PageCount(XhwpEditor* e) => (uint)E(e).Doc.PageCount;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_text")]
    static sbyte* Text(XhwpEditor* e, XhwpPos* p)
    {
        var ed = E(e);
        if (ed.Doc.Text(*p) is not { } t) return null;
        if (ed.Composition is { } c && c.At.para == p->para && c.At.depth == p->depth && c.At.off <= t.Length)
            t = t.Insert((int)c.At.off, c.Text);
        return N.Str(t);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_list_len")]
    static uint ListLen(XhwpEditor* e, XhwpPos* p) => (uint)(E(e).Doc.ListOf(*p)?.Count ?? 0);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_page_info")]
    static byte PageInfo(XhwpEditor* e, uint page, XhwpPageInfo* o)
    {
        if (page >= E(e).Doc.PageCount) return 0;
        *o = default;
        o->number = page + 1; o->width = Doc.PaperW; o->height = Doc.PaperH; o->column_count = 1;
        int[] body = [Doc.BodyX, Doc.BodyY, Doc.BodyW, Doc.BodyH];
        int[] header = [Doc.BodyX, Doc.Top, Doc.BodyW, Doc.HeaderH];
        int[] footer = [Doc.BodyX, Doc.PaperH - Doc.Bottom - Doc.FooterH, Doc.BodyW, Doc.FooterH];
        for (int i = 0; i < 4; i++) { o->body[i] = body[i]; o->header[i] = header[i]; o->footer[i] = footer[i]; }
        return 1;
    }

    /// <summary>A4 portrait on every page.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_page_paper")]
    static byte PagePaper(XhwpEditor* e, uint page, int* w, int* h, uint* orient)
    {
        if (page >= E(e).Doc.PageCount) return 0;
        *w = Doc.PaperW; *h = Doc.PaperH; *orient = 0;
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_display")]
    static byte* Display(XhwpEditor* e, nuint* len) => N.Bytes(E(e).DisplayBytes(0, E(e).Doc.PageCount - 1), len);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_page_display")]
    static byte* PageDisplay(XhwpEditor* e, uint page, nuint* len) =>
        page < E(e).Doc.PageCount ? N.Bytes(E(e).DisplayBytes((int)page, (int)page), len) : null;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_set_display_window")]
    static void SetDisplayWindow(XhwpEditor* e, uint first, uint last) => E(e).View["window"] = new JsonArray(first, last);

    /// <summary>Nothing is cached beyond the document, so nothing is dropped.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_compact_display")]
    static uint CompactDisplay(XhwpEditor* e, uint maxPages) => 0;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_display_memory_json")]
    static sbyte* DisplayMemoryJson(XhwpEditor* e) => N.Json(new JsonObject
    {
        ["pages"] = E(e).Doc.PageCount, ["window"] = E(e).View["window"]?.DeepClone(), ["bytes"] = 0,
    });

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_set_layout_budget")]
    static void SetLayoutBudget(XhwpEditor* e, uint pages) => E(e).View["layout_budget"] = pages;

    /// <summary>Layout is whole at once: nothing is left to continue.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_continue_layout")]
    static byte ContinueLayout(XhwpEditor* e, uint pages) => 0;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_stale_from")]
    static long StaleFrom(XhwpEditor* e) => -1;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_changed_pages")]
    static nuint ChangedPages(XhwpEditor* e, uint* o, nuint cap)
    {
        var ed = E(e);
        ed.View["changed_pages"] ??= new JsonArray(ed.TakeChangedPages().Select(p => (JsonNode)p).ToArray());
        var pages = ed.View["changed_pages"]!.AsArray();
        if ((nuint)pages.Count > cap) return (nuint)pages.Count;
        for (int i = 0; i < pages.Count; i++) o[i] = (uint)N.Num(pages[i]);
        ed.View.Remove("changed_pages");
        return (nuint)pages.Count;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_set_reflow")]
    static void SetReflow(XhwpEditor* e, int width, int minFont, int margin) =>
        E(e).View["reflow"] = new JsonArray(width, minFont, margin);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_generation")]
    static ulong Generation(XhwpEditor* e) => E(e).Generation;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_hit_caret")]
    static byte HitCaret(XhwpEditor* e, uint page, int x, int y, XhwpCaret* o) => N.B(E(e).Hit(page, x, y, out *o));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_move")]
    static byte Move(XhwpEditor* e, XhwpCaret* c, uint how) => N.B(E(e).Move(ref *c, how));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_caret_rect")]
    static byte CaretRect(XhwpEditor* e, XhwpCaret* c, XhwpRect* o)
    {
        if (E(e).Doc.Place(c->pos) is not { } at) return 0;
        *o = new XhwpRect { page = at.Page, x = at.X, y = at.Y, w = 0, h = Doc.LineH };
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_caret_info")]
    static byte CaretInfo(XhwpEditor* e, XhwpCaret* c, XhwpCaretInfo* o)
    {
        if (E(e).Doc.Place(c->pos) is not { } at) return 0;
        *o = new XhwpCaretInfo { page = at.Page, x = at.X, top = at.Y, height = Doc.LineH, spacing = Doc.LineH - Doc.Size, baseline = Doc.Baseline, size = Doc.Size };
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_selection")]
    static nuint Selection(XhwpEditor* e, XhwpPos* a, XhwpPos* b, XhwpRect* o, nuint cap)
    {
        var rects = E(e).Selection(*a, *b);
        for (int i = 0; i < rects.Count && (nuint)i < cap; i++) o[i] = rects[i];
        return (nuint)rects.Count;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_click_range_json")]
    static sbyte* ClickRangeJson(XhwpEditor* e, XhwpPos* p, uint clicks, byte margin, byte upstream)
    {
        var (a, b) = E(e).ClickRange(*p, clicks, margin != 0);
        return N.Json(new JsonObject { ["anchor"] = N.Json(a), ["caret"] = N.Json(b) });
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_para_shape_json")]
    static sbyte* ParaShapeJson(XhwpEditor* e, XhwpPos* p) => E(e).Doc.Text(*p) == null ? null : N.Json(new JsonObject
    {
        ["align"] = "left", ["line_spacing"] = Doc.LineH * 100 / Doc.Size, ["left_margin"] = 0, ["indent"] = 0,
    });

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_char_shape_json")]
    static sbyte* CharShapeJson(XhwpEditor* e, XhwpPos* p) => E(e).Doc.Text(*p) == null ? null : N.Json(new JsonObject
    {
        ["face"] = E(e).Fonts.Family, ["size"] = Doc.Size, ["bold"] = false, ["italic"] = false, ["color"] = 0,
    });

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_summary_json")]
    static sbyte* SummaryJson(XhwpEditor* e)
    {
        var d = E(e).Doc;
        return N.Json(new JsonObject
        {
            ["sections"] = 1, ["paragraphs"] = d.Body.Count, ["pages"] = d.PageCount,
            ["characters"] = d.Body.Sum(p => p.Length), ["words"] = d.Body.Sum(p => p.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length),
        });
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_face_names_json")]
    static sbyte* FaceNamesJson(XhwpEditor* e) => N.Json(new JsonArray(E(e).Fonts.Family));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_model_json")]
    static sbyte* ModelJson(XhwpEditor* e) => N.Json(new JsonObject
    {
        ["sections"] = new JsonArray(new JsonObject
        {
            ["paragraphs"] = new JsonArray(E(e).Doc.Body.Select(t => (JsonNode)new JsonObject { ["text"] = t }).ToArray()),
        }),
    });

    /// <summary>Replaces section 0's paragraphs with the patch's <c>paragraphs</c> (texts or <c>{text}</c>).</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_section_patch_json")]
    static byte SectionPatchJson(XhwpEditor* e, uint sec, sbyte* json)
    {
        var ed = E(e);
        if (sec != 0 || N.J(json)?["paragraphs"] is not JsonArray paras || paras.Count == 0) return 0;
        var texts = paras.Select(p => p is JsonObject o ? (string?)o["text"] ?? "" : (string?)p ?? "").ToList();
        ed.Mutate("patch", default, () => ed.Doc.Body = texts);
        return 1;
    }

    // ---- typing, undo, saving ----

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_type")]
    static sbyte* Type(XhwpEditor* e, sbyte* ctx, sbyte* text, long time) => N.Json(E(e).Type(N.J(ctx), N.S(text) ?? ""));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_type_delete")]
    static sbyte* TypeDelete(XhwpEditor* e, sbyte* ctx, byte forward, long time) => N.Json(E(e).Delete(N.J(ctx), forward != 0));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_commit_composition_typed")]
    static sbyte* CommitCompositionTyped(XhwpEditor* e, sbyte* ctx, sbyte* text, long time)
    {
        E(e).Composition = null;
        return N.Json(E(e).Type(N.J(ctx), N.S(text) ?? ""));
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_set_composition")]
    static byte SetComposition(XhwpEditor* e, XhwpPos* at, sbyte* text)
    {
        if (E(e).Doc.Text(*at) is not { } t || at->off > t.Length) return 0;
        E(e).Composition = (*at, N.S(text) ?? "");
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_cancel_composition")]
    static byte CancelComposition(XhwpEditor* e)
    {
        var had = E(e).Composition != null;
        E(e).Composition = null;
        return N.B(had);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_end_typing_run")]
    static void EndTypingRun(XhwpEditor* e) => E(e).EndTypingRun();

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_replace")]
    static byte Replace(XhwpEditor* e, XhwpPos* a, XhwpPos* b, sbyte* text, XhwpPos* end)
    {
        var ed = E(e);
        if (ed.ReadOnly) return 0;
        var (pa, pb, t) = (*a, *b, N.S(text) ?? "");
        if (ed.Mutate("replace", pa, () => ed.Replace(pa, pb, t)) is not { } r) return 0;
        *end = r;
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_undo")]
    static byte Undo(XhwpEditor* e, XhwpPos* caret) => N.B(E(e).Undo(out *caret));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_redo")]
    static byte Redo(XhwpEditor* e, XhwpPos* caret) => N.B(E(e).Redo(out *caret));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_undo_depth")]
    static nuint UndoDepth(XhwpEditor* e) => (nuint)E(e).UndoDepth;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_begin_group")]
    static void BeginGroup(XhwpEditor* e, sbyte* label) => E(e).BeginGroup();

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_end_group")]
    static void EndGroup(XhwpEditor* e) => E(e).EndGroup();

    /// <summary>Formats 0 (HWP) and 1 (HWPX) both write the plain form.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_save")]
    static byte* Save(XhwpEditor* e, uint format, nuint* len, sbyte** err)
    {
        if (format > 1) { N.Err(err, $"형식 {format}으로는 저장할 수 없습니다."); return null; }
        return N.Bytes(E(e).Saved(), len);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_save_with_entropy")]
    static byte* SaveWithEntropy(XhwpEditor* e, uint format, byte* entropy, nuint entropyLen, nuint* len, sbyte** err)
    {
        var ed = E(e);
        if (format > 1) { N.Err(err, $"형식 {format}으로는 저장할 수 없습니다."); return null; }
        var plain = ed.Saved();
        return N.Bytes(ed.Password is { } pw ? Doc.Lock(plain, pw, N.Span(entropy, entropyLen).ToArray()) : plain, len);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_set_file_password")]
    static byte SetFilePassword(XhwpEditor* e, sbyte* password)
    {
        E(e).Password = N.S(password) is { Length: > 0 } pw ? pw : null;
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_has_file_password")]
    static byte HasFilePassword(XhwpEditor* e) => N.B(E(e).Password != null);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_copy_file_password")]
    static byte CopyFilePassword(XhwpEditor* dst, XhwpEditor* src)
    {
        E(dst).Password = E(src).Password;
        return N.B(E(src).Password != null);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_snapshot")]
    static XhwpSnapshot* TakeSnapshot(XhwpEditor* e) => (XhwpSnapshot*)N.Handle(new Snapshot(E(e).Doc.Clone()));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_set_read_only")]
    static void SetReadOnly(XhwpEditor* e, byte on) => E(e).ReadOnly = on != 0;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_is_read_only")]
    static byte IsReadOnly(XhwpEditor* e) => N.B(E(e).ReadOnly);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_editor_status_json")]
    static sbyte* StatusJson(XhwpEditor* e, sbyte* ctx)
    {
        var d = E(e).Doc;
        var c = N.Pos(N.J(ctx)?["caret"]);
        return N.Json(new JsonObject
        {
            ["para"] = c.para, ["off"] = c.off, ["page"] = d.Place(c)?.Page ?? 0,
            ["paragraphs"] = d.Body.Count, ["pages"] = d.PageCount, ["characters"] = d.Body.Sum(p => p.Length),
        });
    }
}
