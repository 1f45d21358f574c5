// A plain stand-in for the xhwp engine's presentation side. A deck is 16:9 slides of shapes (text
// boxes, pictures, media, ink) with sections, one master and three layouts; shapes are placed in EMU.
// Its saved form is its own JSON text, {"xdeck":1, …}; a deck with a password saves locked as
// "XDECKLOCK" + the JSON locked as Doc.Lock locks a document, and opens only with that password.
// slides_call ops: add_slide, delete_slide, delete_shapes, insert_textbox, insert_picture, insert_ink,
//   insert_video, insert_audio, format_text, set_text, text_maps, shapes, shape_ids, ink_ids,
//   rename_shape, set_shapes_hidden, sections, add_section, rename_section, remove_section,
//   master_shapes, layout_shapes, layout_master, set_password, and the shape properties that only
//   the engine would act on, kept per shape and read back: wordart/set_wordart,
//   smartart_data/set_smartart_data, media_properties/set_media_properties, alt_text/set_alt_text,
//   picture_crop/set_picture_crop, table_options, table_styles, advanced_animations,
//   set_/delete_advanced_animation, set_template_background, set_template_background_picture.
// call_bytes: "export_text" (the slides' text, UTF-8); global bytes: "count_slides" (deck bytes to
// {slides}); global_call: "layouts".
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwpStub;

sealed class Slides
{
    public const int W = 72000, H = 40500, Emu = 127;
    static readonly byte[] Magic = "XDECKLOCK"u8.ToArray();
    public static readonly string[] Layouts = ["제목 슬라이드", "제목 및 내용", "빈 화면"];

    public JsonArray Deck = [];      // slides: {layout, shapes: [...], animations: [...]}
    public JsonArray Sections = [];  // {name, start}
    public JsonObject Templates = [];
    public string? Password;
    int _nextId = 1;

    static JsonObject Ok(JsonObject? more = null) { var o = more ?? []; o["ok"] = true; return o; }
    static JsonObject Fail(string m) => new() { ["ok"] = false, ["message"] = m };

    public static Slides Blank()
    {
        var s = new Slides();
        s.AddSlide(0);
        return s;
    }

    JsonObject NewSlide()
    {
        var slide = new JsonObject { ["layout"] = 1, ["shapes"] = new JsonArray(), ["animations"] = new JsonArray() };
        Add(slide, "textbox", new JsonObject { ["x"] = W * Emu / 12, ["y"] = H * Emu / 12, ["w"] = W * Emu * 5 / 6, ["h"] = H * Emu / 6, ["text"] = "", ["name"] = "제목" });
        return slide;
    }

    void AddSlide(int at) => Deck.Insert(Math.Clamp(at, 0, Deck.Count), NewSlide());

    /// <summary>Section starts follow the slides: those from a slide on move by the count added (or removed).</summary>
    void MoveSections(int from, int by)
    {
        foreach (var s in Sections) if (N.Num(s!["start"]) >= from) s["start"] = N.Num(s["start"]) + by;
    }

    JsonArray ShapesOf(JsonObject slide) => slide["shapes"]!.AsArray();

    int Add(JsonObject slide, string kind, JsonObject shape)
    {
        var shapes = ShapesOf(slide);
        shape["kind"] = kind;
        shape["id"] = _nextId++;
        shape["name"] ??= $"{kind} {shapes.Count + 1}";
        shape["hidden"] = false;
        shape["size"] ??= 18;
        shapes.Add((JsonNode)shape);
        Renumber(shapes);
        return shapes.Count - 1;
    }

    static void Renumber(JsonArray shapes) { for (int i = 0; i < shapes.Count; i++) shapes[i]!["index"] = i; }

    public byte[] Save()
    {
        var o = new JsonObject { ["xdeck"] = 1, ["slides"] = Deck.DeepClone(), ["sections"] = Sections.DeepClone(), ["templates"] = Templates.DeepClone(), ["next"] = _nextId };
        return Encoding.UTF8.GetBytes(o.ToJsonString());
    }

    public byte[] Locked(byte[] entropy) => [.. Magic, .. Doc.Lock(Save(), Password!, entropy)];

    public static Slides? Open(ReadOnlySpan<byte> bytes, string? password, out string? error)
    {
        error = null;
        if (bytes.StartsWith(Magic))
        {
            if (password == null) { error = "암호가 걸린 프레젠테이션입니다."; return null; }
            if (Doc.Unlock(bytes[Magic.Length..], password) is not { } plain) { error = "암호가 맞지 않습니다."; return null; }
            bytes = plain;
        }
        if (!XHwpStub.Deck.IsDeck(bytes)) { error = "프레젠테이션 형식을 알 수 없습니다."; return null; }
        try
        {
            var o = JsonNode.Parse(bytes)!.AsObject();
            return new Slides
            {
                Deck = o["slides"]!.AsArray().DeepClone().AsArray(), Sections = (o["sections"] as JsonArray ?? []).DeepClone().AsArray(),
                Templates = (o["templates"] as JsonObject ?? []).DeepClone().AsObject(), Password = password, _nextId = (int)N.Num(o["next"]),
            };
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidOperationException or NullReferenceException)
        { error = "프레젠테이션을 읽을 수 없습니다."; return null; }
    }

    JsonObject? SlideAt(JsonNode? i) => (int)N.Num(i) is var k && k >= 0 && k < Deck.Count ? Deck[k]!.AsObject() : null;
    JsonObject? ShapeAt(JsonObject r) => SlideAt(r["slide"]) is { } s && (int)N.Num(r["index"]) is var k && k >= 0 && k < ShapesOf(s).Count ? ShapesOf(s)[k]!.AsObject() : null;

    static JsonArray Bytes(JsonNode? n) => n as JsonArray ?? [];

    public JsonNode? Call(JsonObject r)
    {
        var op = (string?)r["op"];
        var slide = SlideAt(r["slide"] ?? 0);
        var shape = ShapeAt(r);
        switch (op)
        {
            case "add_slide":
            {
                int at = Math.Clamp((int)(r["at"] is null ? Deck.Count : N.Num(r["at"])), 0, Deck.Count);
                AddSlide(at);
                MoveSections(at, 1);
                return Ok(new JsonObject { ["count"] = Deck.Count });
            }
            case "delete_slide" when slide != null && Deck.Count > 1: MoveSections(Deck.IndexOf(slide) + 1, -1); Deck.Remove(slide); return Ok();
            case "delete_shapes" when slide != null:
            {
                var idx = Bytes(r["idxs"] ?? r["indices"]).Select(x => (int)N.Num(x)).Distinct().OrderDescending().ToList();
                foreach (var i in idx.Where(i => i >= 0 && i < ShapesOf(slide).Count)) ShapesOf(slide).RemoveAt(i);
                Renumber(ShapesOf(slide));
                return Ok();
            }
            case "insert_textbox" when slide != null:
                return Ok(new JsonObject { ["index"] = Add(slide, "textbox", Box(r, new JsonObject { ["text"] = (string?)r["text"] ?? "" })) });
            case "insert_picture" when slide != null:
                return Ok(new JsonObject { ["index"] = Add(slide, "picture", Box(r, new JsonObject { ["bytes"] = Bytes(r["bytes"]).DeepClone(), ["ext"] = (string?)r["ext"] ?? "png" })) });
            case "insert_ink" when slide != null:
                return Ok(new JsonObject { ["index"] = Add(slide, "ink", Box(r, new JsonObject { ["points"] = Bytes(r["points"]).DeepClone() })) });
            case "insert_video" or "insert_audio" when slide != null:
                return Ok(new JsonObject { ["index"] = Add(slide, "media", Box(r, new JsonObject { ["media"] = op == "insert_video" ? "video" : "audio", ["ext"] = (string?)r["ext"] ?? "", ["bytes"] = Bytes(r["bytes"]).Count, ["properties"] = new JsonObject() })) });
            case "format_text" when slide != null && Bytes(r["path"]).FirstOrDefault() is { } p && (int)N.Num(p) is var k && k >= 0 && k < ShapesOf(slide).Count:
                foreach (var (key, v) in r["fmt"] as JsonObject ?? []) ShapesOf(slide)[k]![key] = v?.DeepClone();
                return Ok();
            case "set_text" when shape != null: shape["text"] = (string?)r["text"] ?? ""; return Ok();
            case "text_maps" when slide != null:
                return new JsonArray(ShapesOf(slide).OfType<JsonObject>().Where(s => s["text"] != null).Select(s => (JsonNode)new JsonObject
                {
                    ["index"] = s["index"]!.DeepClone(), ["text"] = s["text"]!.DeepClone(),
                    ["paragraphs"] = new JsonArray(((string?)s["text"] ?? "").Split('\n').Select(t => (JsonNode)t).ToArray()),
                }).ToArray());
            case "shapes" when slide != null:
                return new JsonArray(ShapesOf(slide).OfType<JsonObject>().Select(s => (JsonNode)new JsonObject
                {
                    ["index"] = s["index"]!.DeepClone(), ["id"] = s["id"]!.DeepClone(), ["kind"] = s["kind"]!.DeepClone(), ["name"] = s["name"]!.DeepClone(),
                    ["hidden"] = s["hidden"]!.DeepClone(), ["x"] = s["x"]?.DeepClone(), ["y"] = s["y"]?.DeepClone(), ["w"] = s["w"]?.DeepClone(), ["h"] = s["h"]?.DeepClone(),
                }).ToArray());
            case "shape_ids" when slide != null: return new JsonArray(ShapesOf(slide).Select(s => s!["id"]!.DeepClone()).ToArray());
            case "ink_ids" when slide != null: return new JsonArray(ShapesOf(slide).Where(s => (string?)s!["kind"] == "ink").Select(s => s!["index"]!.DeepClone()).ToArray());
            case "rename_shape" when shape != null: shape["name"] = (string?)r["name"] ?? ""; return Ok();
            case "set_shapes_hidden" when slide != null:
                foreach (var i in Bytes(r["indices"]).Select(x => (int)N.Num(x)).Where(i => i >= 0 && i < ShapesOf(slide).Count)) ShapesOf(slide)[i]!["hidden"] = (bool?)r["hidden"] ?? true;
                return Ok();
            case "sections": return Sections.DeepClone();
            case "add_section": Sections.Add((JsonNode)new JsonObject { ["name"] = (string?)r["name"] ?? "", ["start"] = (int)N.Num(r["at"]) }); return Ok();
            case "rename_section" when (int)N.Num(r["k"]) is var k && k >= 0 && k < Sections.Count: Sections[k]!["name"] = (string?)r["name"] ?? ""; return Ok();
            case "remove_section" when (int)N.Num(r["k"]) is var k && k >= 0 && k < Sections.Count: Sections.RemoveAt(k); return Ok();
            case "master_shapes" when N.Num(r["master"]) == 0: return new JsonArray(new JsonObject { ["index"] = 0, ["name"] = "제목 틀", ["kind"] = "placeholder" });
            case "layout_shapes" when N.Num(r["layout"]) is >= 0 and < 3 and var l: return new JsonArray(Enumerable.Range(0, 2 - (int)l / 2).Select(i => (JsonNode)new JsonObject { ["index"] = i, ["name"] = i == 0 ? "제목" : "내용", ["kind"] = "placeholder" }).ToArray());
            case "layout_master" when N.Num(r["layout"]) is >= 0 and < 3: return JsonValue.Create(0);
            case "set_password": Password = (string?)r["password"] is { Length: > 0 } pw ? pw : null; return Ok(new JsonObject { ["has"] = Password != null });
            case "wordart" when shape != null: return shape["wordart"]?.DeepClone() ?? new JsonObject();
            case "set_wordart" when shape != null: shape["wordart"] = new JsonObject { ["text"] = (string?)r["text"] ?? "", ["warp"] = (string?)r["warp"] ?? "" }; shape["text"] = (string?)r["text"] ?? ""; return Ok();
            case "smartart_data" when shape != null: return shape["smartart"]?.DeepClone() ?? new JsonObject();
            case "set_smartart_data" when shape != null: shape["smartart"] = new JsonObject { ["vertical"] = (bool?)r["vertical"] ?? false, ["nodes"] = Bytes(r["nodes"]).DeepClone() }; return Ok();
            case "media_properties" when shape != null && (string?)shape["kind"] == "media": return shape["properties"]!.DeepClone();
            case "set_media_properties" when shape != null && (string?)shape["kind"] == "media":
                foreach (var (key, v) in r) if (key is not ("op" or "slide" or "index")) shape["properties"]![key] = v?.DeepClone();
                return Ok();
            case "alt_text" when shape != null: return JsonValue.Create((string?)shape["alt"] ?? "");
            case "set_alt_text" when shape != null: shape["alt"] = (string?)r["text"] ?? ""; return Ok();
            case "picture_crop" when shape != null: return shape["crop"]?.DeepClone() ?? new JsonArray(0, 0, 0, 0);
            case "set_picture_crop" when shape != null && (string?)shape["kind"] == "picture": shape["crop"] = Bytes(r["crop"]).DeepClone(); return Ok();
            case "table_options" when shape != null: return shape["table_options"]?.DeepClone() ?? new JsonObject();
            case "table_styles": return new JsonArray("보통 스타일 2 - 강조 1", "밝은 스타일 1", "어두운 스타일 1");
            case "advanced_animations" when slide != null: return slide["animations"]!.DeepClone();
            case "set_advanced_animation" when slide != null:
            {
                var list = slide["animations"]!.AsArray();
                var id = N.Num(r["id"]);
                var kept = (JsonObject)r.DeepClone();
                kept.Remove("op"); kept.Remove("slide");
                var at = list.Select((a, i) => (a, i)).FirstOrDefault(x => N.Num(x.a!["id"]) == id, (null, -1)).Item2;
                if (at >= 0) list[at] = kept; else list.Add((JsonNode)kept);
                return Ok();
            }
            case "delete_advanced_animation" when slide != null:
            {
                var list = slide["animations"]!.AsArray();
                var hit = list.FirstOrDefault(a => N.Num(a!["id"]) == N.Num(r["id"]));
                return hit != null && list.Remove(hit) ? Ok() : Fail("그런 애니메이션이 없습니다.");
            }
            case "set_template_background" or "set_template_background_picture":
                Templates[$"{((bool?)r["master"] == true ? "master" : "layout")}:{N.Num(r["index"])}"] = op == "set_template_background" ? r["bg"]?.DeepClone() : new JsonObject { ["ext"] = (string?)r["ext"], ["bytes"] = Bytes(r["bytes"]).Count };
                return Ok();
        }
        return Fail($"이 작업을 할 수 없습니다: {op}");
    }

    static JsonObject Box(JsonObject r, JsonObject shape)
    {
        foreach (var k in new[] { "x", "y", "w", "h" }) shape[k] = N.Num(r[k]) is var v && v != 0 || k is "x" or "y" ? v : (k == "w" ? W * Emu / 3 : H * Emu / 3);
        return shape;
    }

    /// <summary>One slide as a display list: the background unless bare, then each shape not left out
    /// as its box and its text, a glyph run a line.</summary>
    public byte[] Display(int slide, ISet<int> hide, bool bare)
    {
        var w = new DlWriter();
        w.File(1);
        w.Page(W, H);
        w.Font(0, "XHwpStub-Regular", "XHwp Stub");
        if (!bare) w.Rect(0, 0, W, H, 0xFFFFFF);
        foreach (var s in ShapesOf(Deck[slide]!.AsObject()).OfType<JsonObject>())
        {
            if (hide.Contains((int)N.Num(s["index"])) || (bool?)s["hidden"] == true) continue;
            int x = (int)(N.Num(s["x"]) / Emu), y = (int)(N.Num(s["y"]) / Emu), sw = (int)(N.Num(s["w"]) / Emu), sh = (int)(N.Num(s["h"]) / Emu);
            w.Rect(x, y, sw, sh, (string?)s["kind"] == "textbox" ? 0xF4F4F4u : 0xC8C8C8u);
            int size = (int)(N.Num(s["size"]) * 100);
            var lines = ((string?)s["text"] ?? "").Split('\n');
            for (int i = 0; i < lines.Length; i++) if (lines[i].Length > 0) w.Glyphs(lines[i], x, y + (i + 1) * size * 6 / 5, size);
        }
        w.EndPage();
        return w.ToArray();
    }

    /// <summary>The text of a slide's shapes that are not hidden, a line at a time.</summary>
    public IEnumerable<string> Text(int slide) =>
        ShapesOf(Deck[slide]!.AsObject()).OfType<JsonObject>().Where(s => (bool?)s["hidden"] != true).SelectMany(s => ((string?)s["text"] ?? "").Split('\n')).Where(t => t.Length > 0);
}

static unsafe class SlidesExports
{
    static Slides S(XhwpSlides* s) => N.Get<Slides>(s);

    static XhwpSlides* Opened(byte* data, nuint len, string? password, sbyte** err)
    {
        var deck = Slides.Open(N.Span(data, len), password, out var e);
        if (deck == null) { N.Err(err, e!); return null; }
        return (XhwpSlides*)N.Handle(deck);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_open")]
    static XhwpSlides* Open(byte* data, nuint len, sbyte* name, XhwpFonts* fonts, sbyte** err) => Opened(data, len, null, err);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_open_with_password")]
    static XhwpSlides* OpenWithPassword(byte* data, nuint len, sbyte* name, sbyte* password, XhwpFonts* fonts, sbyte** err) => Opened(data, len, N.S(password), err);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_new_blank")] static XhwpSlides* NewBlank(XhwpFonts* fonts) => (XhwpSlides*)N.Handle(Slides.Blank());
    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_free")] static void Free(XhwpSlides* s) => N.Free(s);
    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_has_password")] static byte HasPassword(XhwpSlides* s) => N.B(S(s).Password != null);
    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_relayout")] static void Relayout(XhwpSlides* s) { }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_size")]
    static uint Size(XhwpSlides* s, int* w, int* h) { (*w, *h) = (Slides.W, Slides.H); return (uint)S(s).Deck.Count; }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_info_json")]
    static sbyte* Info(XhwpSlides* s) => N.Json(new JsonObject
    {
        ["slides"] = S(s).Deck.Count, ["width"] = Slides.W, ["height"] = Slides.H, ["sections"] = S(s).Sections.Count,
        ["section_names"] = new JsonArray(S(s).Sections.Select(x => x!["name"]!.DeepClone()).ToArray()),
        ["masters"] = 1, ["layouts"] = new JsonArray(Slides.Layouts.Select(l => (JsonNode)l).ToArray()), ["has_password"] = S(s).Password != null,
    });

    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_page_display")]
    static byte* PageDisplay(XhwpSlides* s, uint page, nuint* len) => page < S(s).Deck.Count ? N.Bytes(S(s).Display((int)page, new HashSet<int>(), false), len) : null;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_layer_display")]
    static byte* LayerDisplay(XhwpSlides* s, uint slide, sbyte* hide, uint bare, nuint* len) =>
        slide < S(s).Deck.Count ? N.Bytes(S(s).Display((int)slide, (N.J(hide) as JsonArray ?? []).Select(x => (int)N.Num(x)).ToHashSet(), bare != 0), len) : null;

    /// <summary>A picture's bytes by its shape id.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_bin_data")]
    static byte* BinData(XhwpSlides* s, ushort id, nuint* len)
    {
        var pic = S(s).Deck.SelectMany(d => d!["shapes"]!.AsArray()).FirstOrDefault(x => N.Num(x!["id"]) == id && (string?)x["kind"] == "picture");
        return pic == null ? null : N.Bytes(pic["bytes"]!.AsArray().Select(b => (byte)N.Num(b)).ToArray(), len);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_pdf")]
    static byte* Pdf(XhwpSlides* s, nuint* len, sbyte** err) =>
        N.Bytes(PdfDoc.OfLines(Enumerable.Range(0, S(s).Deck.Count).Select(S(s).Text), 720, 405).Write(), len);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_save")] static byte* Save(XhwpSlides* s, nuint* len) => N.Bytes(S(s).Save(), len);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_save_locked")]
    static byte* SaveLocked(XhwpSlides* s, byte* entropy, nuint n, nuint* len) =>
        N.Bytes(S(s).Password == null ? S(s).Save() : S(s).Locked(N.Span(entropy, n).ToArray()), len);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_call")]
    static sbyte* Call(XhwpSlides* s, sbyte* json) => N.J(json) is JsonObject r ? N.Json(S(s).Call(r)) : null;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_global_call")]
    static sbyte* GlobalCall(sbyte* json) => (string?)N.J(json)?["op"] == "layouts"
        ? N.Json(new JsonArray(Slides.Layouts.Select(l => (JsonNode)l).ToArray()))
        : N.Json(new JsonObject { ["ok"] = false, ["message"] = "모르는 작업입니다." });

    [UnmanagedCallersOnly(EntryPoint = "xhwp_slides_call_bytes")]
    static byte* CallBytes(XhwpSlides* s, sbyte* json, byte* data, nuint dataLen, nuint* len, sbyte** err)
    {
        switch ((string?)N.J(json)?["op"])
        {
            case "export_text" when s != null:
                return N.Bytes(Encoding.UTF8.GetBytes(string.Join("\n", Enumerable.Range(0, S(s).Deck.Count).SelectMany(S(s).Text))), len);
            case "count_slides" when s == null:
                var deck = Slides.Open(N.Span(data, dataLen), null, out var e);
                if (deck == null) { N.Err(err, e!); return null; }
                return N.Bytes(Encoding.UTF8.GetBytes(new JsonObject { ["slides"] = deck.Deck.Count }.ToJsonString()), len);
        }
        N.Err(err, "모르는 작업입니다.");
        return null;
    }
}
