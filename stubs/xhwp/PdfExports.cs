// A plain stand-in for the xhwp engine: the pdfdoc_* exports over PdfDoc, the PDF importer and the
// PDF font settings.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using XHwp.Core.Native;

namespace XHwpStub;

static unsafe class PdfExports
{
    static PdfDoc D(XhwpPdfDoc* d) => N.Get<PdfDoc>(d);
    static readonly List<string> FontDirs = [];
    static readonly Dictionary<(string, bool), string> GenericFonts = [];

    static JsonObject Fail(string error) => new() { ["ok"] = false, ["error"] = error };

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_open")]
    static XhwpPdfDoc* Open(byte* data, nuint len, sbyte* password, sbyte** err)
    {
        var doc = PdfDoc.Read(N.Span(data, len).ToArray(), N.S(password), out var e);
        if (doc == null) { N.Err(err, e!); return null; }
        return (XhwpPdfDoc*)N.Handle(doc);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_free")] static void Free(XhwpPdfDoc* d) => N.Free(d);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_info_json")]
    static sbyte* Info(XhwpPdfDoc* d) => N.Json(new JsonObject
    {
        ["ok"] = true, ["pageCount"] = D(d).Pages.Count,
        ["pages"] = new JsonArray(D(d).Pages.Select(p => (JsonNode)new JsonObject { ["width"] = p.W, ["height"] = p.H, ["rotation"] = p.Rotate }).ToArray()),
        ["meta"] = D(d).Meta.DeepClone(), ["hasText"] = D(d).Pages.Any(p => p.Runs.Count > 0), ["tagged"] = D(d).Tagged,
    });

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_page_count")] static uint PageCount(XhwpPdfDoc* d) => (uint)D(d).Pages.Count;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_page_size")]
    static byte PageSize(XhwpPdfDoc* d, uint page, float* w, float* h, uint* rotate)
    {
        if (page >= D(d).Pages.Count) return 0;
        var p = D(d).Pages[(int)page];
        (*w, *h, *rotate) = (p.W, p.H, (uint)p.Rotate);
        return 1;
    }

    static byte* Pixels(byte[] px, int w, int h, uint* ow, uint* oh, nuint* len) { (*ow, *oh) = ((uint)w, (uint)h); return N.Bytes(px, len); }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_render")]
    static byte* Render(XhwpPdfDoc* d, uint page, float scale, uint* w, uint* h, nuint* len)
    {
        if (page >= D(d).Pages.Count || !(scale > 0)) return null;
        var px = D(d).Render((int)page, scale, out var pw, out var ph);
        return Pixels(px, pw, ph, w, h, len);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_render_fit")]
    static byte* RenderFit(XhwpPdfDoc* d, uint page, uint maxW, uint maxH, uint* w, uint* h, nuint* len)
    {
        if (page >= D(d).Pages.Count) return null;
        var p = D(d).Pages[(int)page];
        var (fw, fh) = p.Rotate is 90 or 270 ? (p.H, p.W) : (p.W, p.H);
        var px = D(d).Render((int)page, Math.Min(maxW / fw, maxH / fh), out var pw, out var ph);
        return Pixels(px, pw, ph, w, h, len);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_render_tile")]
    static byte* RenderTile(XhwpPdfDoc* d, uint page, float scale, uint x, uint y, uint tw, uint th, uint* w, uint* h, nuint* len)
    {
        if (page >= D(d).Pages.Count || tw == 0 || th == 0) return null;
        var full = D(d).Render((int)page, scale, out var fw, out var fh);
        var tile = new byte[tw * th * 4];
        Array.Fill(tile, (byte)255);
        for (int r = 0; r < th && y + r < fh; r++)
            for (int c = 0; c < tw && x + c < fw; c++)
                Array.Copy(full, ((y + r) * fw + x + c) * 4, tile, (r * tw + c) * 4, 4);
        return Pixels(tile, (int)tw, (int)th, w, h, len);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_set_annotations")] static void SetAnnotations(XhwpPdfDoc* d, byte on) => D(d).Annotations = on != 0;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_text_json")]
    static sbyte* Text(XhwpPdfDoc* d, uint page)
    {
        if (page >= D(d).Pages.Count) return N.Json(Fail("쪽이 없습니다."));
        var runs = D(d).Pages[(int)page].Runs;
        return N.Json(new JsonObject
        {
            ["page"] = page, ["text"] = string.Join("\n", runs.Select(r => r.Text)),
            ["runs"] = new JsonArray(runs.Select(r => (JsonNode)new JsonObject { ["text"] = r.Text, ["x"] = r.X, ["y"] = r.Y, ["w"] = r.W, ["h"] = r.Size }).ToArray()),
        });
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_find_json")]
    static sbyte* Find(XhwpPdfDoc* d, uint page, sbyte* query, byte matchCase, byte wholeWord)
    {
        var q = N.S(query) ?? "";
        if (page >= D(d).Pages.Count || q.Length == 0) return N.Str("[]");
        var pattern = (wholeWord != 0 ? @"\b" : "") + Regex.Escape(q) + (wholeWord != 0 ? @"\b" : "");
        var hits = new JsonArray();
        foreach (var r in D(d).Pages[(int)page].Runs)
            foreach (Match m in Regex.Matches(r.Text, pattern, matchCase != 0 ? RegexOptions.None : RegexOptions.IgnoreCase))
                hits.Add((JsonNode)new JsonObject
                {
                    ["text"] = m.Value, ["x"] = r.X + m.Index * r.Size * 0.5f, ["y"] = r.Y, ["w"] = m.Length * r.Size * 0.5f, ["h"] = r.Size,
                });
        return N.Json(hits);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_outline_json")]
    static sbyte* OutlineJson(XhwpPdfDoc* d)
    {
        var top = new JsonArray();
        var open = new List<JsonArray> { top };
        foreach (var (title, page, depth) in D(d).Outline)
        {
            var item = new JsonObject { ["title"] = title, ["page"] = page, ["children"] = new JsonArray() };
            open[Math.Min(depth, open.Count - 1)].Add((JsonNode)item);
            open.RemoveRange(Math.Min(depth, open.Count - 1) + 1, open.Count - Math.Min(depth, open.Count - 1) - 1);
            open.Add(item["children"]!.AsArray());
        }
        return N.Json(top);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_links_json")]
    static sbyte* LinksJson(XhwpPdfDoc* d, uint page) => page >= D(d).Pages.Count ? N.Json(Fail("쪽이 없습니다.")) : N.Json(new JsonObject
    {
        ["page"] = page,
        ["links"] = new JsonArray(D(d).Pages[(int)page].Links.Select(l => (JsonNode)new JsonObject { ["uri"] = l.Uri, ["x"] = l.X, ["y"] = l.Y, ["w"] = l.W, ["h"] = l.H }).ToArray()),
    });

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_editable")] static byte Editable(XhwpPdfDoc* d) => 1;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_call")]
    static sbyte* Call(XhwpPdfDoc* d, sbyte* json)
    {
        var doc = D(d);
        if (N.J(json) is not JsonObject r) return N.Json(Fail("요청이 JSON 객체가 아닙니다."));
        switch ((string?)r["op"])
        {
            case "rotate":
            {
                int page = (int)N.Num(r["page"]), angle = (int)N.Num(r["angle"]);
                if (page < 0 || page >= doc.Pages.Count || angle % 90 != 0) return N.Json(Fail("쪽이나 각도가 맞지 않습니다."));
                doc.Pages[page].Rotate = ((doc.Pages[page].Rotate + angle) % 360 + 360) % 360;
                return N.Json(new JsonObject { ["ok"] = true, ["rotation"] = doc.Pages[page].Rotate });
            }
            case "delete":
            {
                var pages = (r["pages"] as JsonArray ?? []).Select(x => (int)N.Num(x)).Distinct().OrderDescending().ToList();
                if (pages.Count == 0 || pages.Any(p => p < 0 || p >= doc.Pages.Count) || pages.Count == doc.Pages.Count) return N.Json(Fail("지울 수 없는 쪽입니다."));
                doc.Delete(pages);
                return N.Json(new JsonObject { ["ok"] = true, ["pageCount"] = doc.Pages.Count });
            }
        }
        return N.Json(Fail($"모르는 작업입니다: {(string?)r["op"]}"));
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_insert_file")]
    static sbyte* InsertFile(XhwpPdfDoc* d, uint at, byte* data, nuint len, sbyte* password, sbyte* pagesJson)
    {
        var other = PdfDoc.Read(N.Span(data, len).ToArray(), N.S(password) is { Length: > 0 } pw ? pw : null, out var e);
        if (other == null) return N.Json(Fail(e!));
        var pages = N.J(pagesJson) is JsonArray a ? a.Select(x => (int)N.Num(x)).ToList() : Enumerable.Range(0, other.Pages.Count).ToList();
        if (pages.Any(p => p < 0 || p >= other.Pages.Count)) return N.Json(Fail("넣을 쪽이 없습니다."));
        int to = (int)Math.Min(at, (uint)D(d).Pages.Count);
        D(d).Pages.InsertRange(to, pages.Select(p => other.Pages[p]));
        D(d).Moved(to, pages.Count);
        return N.Json(new JsonObject { ["ok"] = true, ["inserted"] = pages.Count, ["pageCount"] = D(d).Pages.Count });
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_insert_image")]
    static sbyte* InsertImage(XhwpPdfDoc* d, uint at, sbyte* kind, byte* data, nuint len, uint w, uint h)
    {
        var bytes = N.Span(data, len).ToArray();
        var k = N.S(kind);
        (int W, int H)? size = k == "rgba" ? (w > 0 && h > 0 && len == w * h * 4 ? ((int)w, (int)h) : null) : PdfDoc.JpegSize(bytes);
        if (size is not var (iw, ih)) return N.Json(Fail("그림을 읽을 수 없습니다."));
        int to = (int)Math.Min(at, (uint)D(d).Pages.Count);
        D(d).Moved(to, 1);
        D(d).Pages.Insert(to, new PdfPage { W = iw, H = ih, Image = (k == "rgba" ? "rgba" : "jpeg", bytes, iw, ih) });
        return N.Json(new JsonObject { ["ok"] = true, ["pageCount"] = D(d).Pages.Count });
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_save")] static byte* Save(XhwpPdfDoc* d, nuint* len) => N.Bytes(D(d).Write(), len);
    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_current")] static byte* Current(XhwpPdfDoc* d, nuint* len) => N.Bytes(D(d).Write(), len);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdfdoc_extract")]
    static byte* Extract(XhwpPdfDoc* d, sbyte* pagesJson, nuint* len, sbyte** err)
    {
        var pages = (N.J(pagesJson) as JsonArray ?? []).Select(x => (int)N.Num(x)).ToList();
        var missing = pages.Where(p => p < 0 || p >= D(d).Pages.Count).ToList();
        if (pages.Count == 0 || missing.Count > 0) { N.Err(err, pages.Count == 0 ? "뽑을 쪽이 없습니다." : $"{missing[0] + 1}쪽이 없습니다."); return null; }
        return N.Bytes(D(d).Write(pages), len);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdf_set_font_dirs")]
    static void SetFontDirs(sbyte* dirs) { lock (FontDirs) { FontDirs.Clear(); FontDirs.AddRange((N.S(dirs) ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries)); } }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdf_set_generic_font")]
    static byte SetGenericFont(sbyte* kind, byte bold, sbyte* path)
    {
        var p = N.S(path) ?? "";
        if (!File.Exists(p)) return 0;
        lock (GenericFonts) GenericFonts[(N.S(kind) ?? "", bold != 0)] = p;
        return 1;
    }

    /// <summary>A PDF's text as a document in the plain form: a paragraph per text line, pages in order.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_pdf_import")]
    static byte* PdfImport(byte* data, nuint len, XhwpFonts* fonts, delegate* unmanaged[Cdecl]<void*, uint, uint, byte*, sbyte*> ocr, void* ctx, sbyte* options, uint format, nuint* outLen, sbyte** err)
    {
        var doc = PdfDoc.Read(N.Span(data, len).ToArray(), (string?)(N.J(options)?["password"]), out var e);
        if (doc == null) { N.Err(err, e!); return null; }
        if (format > 1) { N.Err(err, $"형식 {format}으로는 쓸 수 없습니다."); return null; }
        var lines = doc.Pages.SelectMany(p => p.Runs.GroupBy(r => Math.Round(r.Y)).OrderByDescending(g => g.Key)
            .Select(g => string.Join(" ", g.OrderBy(r => r.X).Select(r => r.Text)))).ToList();
        return N.Bytes(Encoding.UTF8.GetBytes(string.Join("\n", lines.DefaultIfEmpty("")) + "\n"), outLen);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_image_import")]
    static byte* ImageImport(byte* data, nuint len, delegate* unmanaged[Cdecl]<void*, uint, uint, byte*, sbyte*> ocr, void* ctx, sbyte* options, uint format, nuint* outLen, sbyte** err)
    {
        N.Err(err, ocr == null ? "글자 인식(OCR)이 없어 그림에서 글을 읽을 수 없습니다." : "이 엔진은 그림을 풀지 못합니다.");
        return null;
    }
}
