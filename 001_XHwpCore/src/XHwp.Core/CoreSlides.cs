/*
 * Wraps a native presentation pointer from the Xhwp interop layer in a SafeHandle, so
 * xhwp_slides_free runs when it is disposed or finalized. Most operations build a JsonObject
 * request with an "op" field, send it as UTF-8 through xhwp_slides_call, and parse the JSON reply.
 * Edit turns an {"ok","message"} reply into null on success or an error string. Byte-heavy
 * requests go through xhwp_slides_call_bytes, which also serves instance-free global calls.
 * OutlinePresentation builds a whole deck from text by issuing these same requests against a blank
 * presentation and saving it.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

using XHwp.Core.Native;

namespace XHwp.Core;

public sealed unsafe partial class CoreSlides : SafeHandle
{
    /// <summary>
    /// Reinterprets the stored handle; only meaningful while the SafeHandle has not been released.
    /// </summary>
    private XhwpSlides* Ptr => (XhwpSlides*)handle;

    /// <summary>
    /// IntPtr.Zero is the invalid value and ownsHandle makes the SafeHandle call ReleaseHandle; the
    /// native pointer is stored only after construction through SetHandle.
    /// </summary>
    private CoreSlides(XhwpSlides* s, CoreFonts fonts)
        : base(IntPtr.Zero, ownsHandle: true)
    {
        // Keeps a managed reference to the fonts object whose pointer was handed to the native
        // constructor.
        Fonts = fonts;
        SetHandle((IntPtr)s);
    }

    public CoreFonts Fonts { get; }

    /// <summary>빈 프레젠테이션.</summary>
    public static CoreSlides NewBlank(CoreFonts fonts)
    {
        // A null pointer from the engine means creation failed.
        var p = Xhwp.xhwp_slides_new_blank(fonts.Ptr);
        if (p == null) throw new InvalidOperationException("new presentation");
        return new CoreSlides(p, fonts);
    }

    /// <summary>프레젠테이션을 연다 — 암호가 있으면 그 암호로. 열지 못하면 InvalidDataException.</summary>
    public static CoreSlides Open(ReadOnlySpan<byte> bytes, string name, CoreFonts fonts, string? password = null)
    {
        // The engine fills err on failure; CoreView.Error turns it into the exception message.
        sbyte* err = null;
        XhwpSlides* p;
        // The password buffer is only read when a password was given, which also selects the
        // _with_password entry point.
        fixed (byte* b = bytes, n = CoreConvert.Utf8(name), pw = password is null ? null : CoreConvert.Utf8(password))
            p = password is null
                ? Xhwp.xhwp_slides_open(b, (nuint)bytes.Length, (sbyte*)n, fonts.Ptr, &err)
                : Xhwp.xhwp_slides_open_with_password(b, (nuint)bytes.Length, (sbyte*)n, (sbyte*)pw, fonts.Ptr, &err);
        if (p == null) throw new InvalidDataException(CoreView.Error(err));
        return new CoreSlides(p, fonts);
    }

    /// <summary>`#` 제목과 `- ` 본문 글머리표를 슬라이드 개요로 변환한다.</summary>
    public static byte[] OutlinePresentation(string text, CoreFonts fonts)
    {
        // Each entry is one slide: its title and the bullet lines collected under it.
        var slides = new List<(string Title, List<string> Bullets)>();
        // Markdown mode is chosen when any line starts with one or more '#' then whitespace and a
        // non-space character, e.g. "# Intro"; in that mode every non-heading line becomes a
        // bullet.
        bool markdown = Regex.IsMatch(text, @"(?m)^\s*#+\s+\S");
        // CRLF and lone CR are normalized to LF so the split sees one kind of line break.
        foreach (var raw in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            string line = raw.Trim();
            // In plain mode a line is a bullet if the raw line is indented or the trimmed line
            // starts with -, *, • or · plus whitespace; e.g. "Intro\n  point\n- other" gives one
            // slide "Intro" with bullets "point" and "other".
            bool child = markdown
                ? !Regex.IsMatch(line, @"^#+\s+")
                : char.IsWhiteSpace(raw[0]) || Regex.IsMatch(line, @"^[-*•·]\s+");
            if (child)
            {
                // A bullet before any title has no slide to join, so the input is rejected.
                if (slides.Count == 0) throw new ArgumentException("본문 앞에 슬라이드 제목을 입력하세요.");
                // Only a leading marker is stripped; an unmarked body line in markdown mode is
                // kept as written.
                slides[^1].Bullets.Add(Regex.Replace(line, @"^[-*•·]\s+", ""));
                continue;
            }
            slides.Add((Regex.Replace(line, @"^#+\s+", ""), []));
        }
        // At least one and at most 100 titles are accepted before any native work starts.
        if (slides.Count == 0) throw new ArgumentException("슬라이드 제목을 입력하세요.");
        if (slides.Count > 100) throw new ArgumentException("한 번에 100장까지 만들 수 있습니다.");

        // The blank deck is disposed when the method returns, after Save has copied its bytes out.
        using var source = NewBlank(fonts);
        // Edit returns null on success; any other result, including an empty message, aborts the
        // whole outline.
        void Apply(JsonObject request)
        {
            var result = source.Edit(request);
            if (result is not null) throw new InvalidOperationException(result);
        }
        for (int slide = 0; slide < slides.Count; slide++)
        {
            // Slide 0 is the one NewBlank provides; each further slide is appended at the index
            // equal to the loop counter.
            if (slide > 0) Apply(new() { ["op"] = "add_slide", ["at"] = slide });
            // Existing shapes on the slide are deleted by their "index" values so only the
            // generated text boxes remain.
            var old = source.Shapes(slide).OfType<JsonObject>()
                .Select(s => s["index"]!.DeepClone()).ToArray();
            if (old.Length > 0) Apply(new() {
                ["op"] = "delete_shapes", ["slide"] = slide, ["idxs"] = new JsonArray(old),
            });

            // Size dimensions are multiplied by EmuPerHu (127) because the text box requests take
            // EMU; e.g. a width of 10000 becomes 1,270,000.
            var (width, slideHeight, _) = source.Size();
            long slideWidth = (long)(width * EmuPerHu), height = (long)(slideHeight * EmuPerHu);
            // Boxes start at 1/12 of the width and span 5/6, leaving equal 1/12 margins; Call is
            // used instead of Edit because the new shape's index is read from the reply.
            void AddText(string value, long y, long h, int size)
            {
                var created = source.Call(new() {
                    ["op"] = "insert_textbox", ["slide"] = slide, ["text"] = value,
                    ["x"] = slideWidth / 12, ["y"] = y, ["w"] = slideWidth * 5 / 6, ["h"] = h,
                });
                if (created?["ok"]?.GetValue<bool>() != true) throw new InvalidOperationException(
                    created?["message"]?.GetValue<string>() ?? "개요를 만들지 못했습니다.");
                // Sets the font size on the new box, addressed by a one-element path holding the
                // index the insert returned.
                Apply(new() {
                    ["op"] = "format_text", ["slide"] = slide,
                    ["path"] = new JsonArray(created!["index"]!.DeepClone()), ["row"] = -1, ["col"] = -1,
                    ["fmt"] = new JsonObject { ["size"] = size },
                });
            }
            // With a height of 1,200,000 the title sits at y 100,000 with height 200,000, and the
            // body at y 400,000 with height 700,000, ending at 11/12 of the slide.
            AddText(slides[slide].Title, height / 12, height / 6, 32);
            if (slides[slide].Bullets.Count > 0)
                AddText(string.Join("\n", slides[slide].Bullets), height / 3, height * 7 / 12, 24);
        }
        return source.Save();
    }

    /// <summary>
    /// Any nonzero value from the engine counts as protected.
    /// </summary>
    public bool HasPassword => Xhwp.xhwp_slides_has_password(Ptr) != 0;

    public override bool IsInvalid => handle == IntPtr.Zero;

    /// <summary>
    /// Called by SafeHandle at most once; returning true reports a successful release.
    /// </summary>
    protected override bool ReleaseHandle()
    {
        Xhwp.xhwp_slides_free((XhwpSlides*)handle);
        return true;
    }

    /// <summary>
    /// A missing reply or one that is not a JSON object yields an empty object.
    /// </summary>
    public JsonObject Info()
        => JsonNode.Parse(CoreConvert.Take(Xhwp.xhwp_slides_info_json(Ptr)) ?? "{}") as JsonObject ?? new();

    /// <summary>
    /// The engine returns the slide count and writes width and height through the pointers.
    /// </summary>
    public (int W, int H, uint Count) Size()
    {
        int w, h;
        uint n = Xhwp.xhwp_slides_size(Ptr, &w, &h);
        return (w, h, n);
    }

    public byte[]? PageDisplay(uint page)
    {
        nuint n;
        return CoreView.TakeBytes(Xhwp.xhwp_slides_page_display(Ptr, page, &n), n);
    }

    public void Relayout() => Xhwp.xhwp_slides_relayout(Ptr);

    /// <summary>
    /// A null pointer means no data for that id and returns null without an error.
    /// </summary>
    public byte[]? BinData(ushort id)
    {
        nuint n;
        var p = Xhwp.xhwp_slides_bin_data(Ptr, id, &n);
        return p == null ? null : CoreView.TakeBytes(p, n);
    }

    public const double EmuPerHu = 127.0;

    /// <summary>
    /// Unlike Save, a failed export throws with the engine's message.
    /// </summary>
    public byte[] Pdf()
    {
        nuint n;
        sbyte* err = null;
        var p = Xhwp.xhwp_slides_pdf(Ptr, &n, &err);
        if (p == null) throw new InvalidDataException(CoreView.Error(err));
        return CoreView.TakeBytes(p, n)!;
    }

    /// <summary>
    /// A null native reply returns null instead of throwing.
    /// </summary>
    public JsonNode? Call(JsonObject request)
    {
        fixed (byte* b = CoreConvert.Utf8(request.ToJsonString()))
        {
            var json = CoreConvert.Take(Xhwp.xhwp_slides_call(Ptr, (sbyte*)b));
            return json is null ? null : JsonNode.Parse(json);
        }
    }

    /// <summary>
    /// Returns null only for "ok": true; otherwise the engine's message, or "" when the reply has
    /// no message or is not an object.
    /// </summary>
    public string? Edit(JsonObject request)
    {
        var result = Call(request) as JsonObject;
        if (result?["ok"]?.GetValue<bool>() == true) return null;
        return result?["message"]?.GetValue<string>() ?? "";
    }

    public JsonArray TextMaps(int slide)
        => Call(new() { ["op"] = "text_maps", ["slide"] = slide }) as JsonArray ?? [];

    /// <summary>
    /// Protected documents are written with xhwp_slides_save_locked, given a fresh 64-byte random
    /// key on every save.
    /// </summary>
    public byte[] Save()
    {
        nuint n;
        if (!HasPassword) return CoreView.TakeBytes(Xhwp.xhwp_slides_save(Ptr, &n), n)!;
        byte[] key = RandomNumberGenerator.GetBytes(64);
        fixed (byte* k = key)
            return CoreView.TakeBytes(Xhwp.xhwp_slides_save_locked(Ptr, k, (nuint)key.Length, &n), n)!;
    }

    /// <summary>
    /// Entries that are not integers or are negative are dropped; e.g. [3,"x",-1,5] gives [3,5].
    /// </summary>
    public int[] ShapeIds(int slide)
        => Call(new() { ["op"] = "shape_ids", ["slide"] = slide }) is JsonArray ids
            ? [.. ids.Select(x => x is JsonValue v && v.TryGetValue<int>(out int id) ? id : -1).Where(i => i >= 0)]
            : [];

    /// <summary>
    /// When set, LayerDisplay also hides every ink shape of the slide.
    /// </summary>
    public bool InkHidden { get; set; }

    /// <summary>
    /// Unlike ShapeIds, a non-integer entry throws here; duplicate ids collapse into the set.
    /// </summary>
    public HashSet<int> InkIds(int slide)
        => Call(new() { ["op"] = "ink_ids", ["slide"] = slide }) is JsonArray ids
            ? [.. ids.Select(x => x!.GetValue<int>())]
            : [];

    public byte[] LayerDisplay(int slide, IEnumerable<int> hide, bool bare)
    {
        // Distinct keeps an ink id that the caller already listed from being sent twice.
        if (InkHidden) hide = hide.Concat(InkIds(slide)).Distinct();
        nuint n;
        // The ids to hide go to the engine as a JSON array of integers, and bare as 1 or 0.
        fixed (byte* b = CoreConvert.Utf8(
            new JsonArray([.. hide.Select(i => (JsonNode)i)]).ToJsonString()))
            return CoreView.TakeBytes(Xhwp.xhwp_slides_layer_display(
                Ptr, (uint)slide, (sbyte*)b, bare ? 1u : 0u, &n), n)!;
    }

    public byte[]? CallBytes(JsonObject request, ReadOnlySpan<byte> data, out string? error)
        => CallBytesOn(Ptr, request, data, out error);

    /// <summary>바이트 호출. 답이 없으면 null과 엔진의 오류. s가 null이면 전역 호출이다.</summary>
    static byte[]? CallBytesOn(XhwpSlides* s, JsonObject request, ReadOnlySpan<byte> data, out string? error)
    {
        nuint n;
        sbyte* err = null;
        byte* output;
        fixed (byte* q = CoreConvert.Utf8(request.ToJsonString()), d = data)
            output = Xhwp.xhwp_slides_call_bytes(s, (sbyte*)q, d, (nuint)data.Length, &n, &err);
        // The error text is taken even when output was produced, so it may be set or null either
        // way.
        error = CoreConvert.Take(err);
        return output is null ? null : CoreView.TakeBytes(output, n);
    }

    public JsonNode? CallWith(JsonObject request, ReadOnlySpan<byte> data, out string? error)
    {
        var output = CallBytes(request, data, out error);
        // The byte reply is decoded as UTF-8 JSON.
        return output is null ? null : JsonNode.Parse(Encoding.UTF8.GetString(output));
    }

    public static JsonNode? GlobalCall(JsonObject request)
    {
        fixed (byte* b = CoreConvert.Utf8(request.ToJsonString()))
        {
            var json = CoreConvert.Take(Xhwp.xhwp_slides_global_call((sbyte*)b));
            return json is null ? null : JsonNode.Parse(json);
        }
    }

    public static byte[]? GlobalBytes(JsonObject request, ReadOnlySpan<byte> data, out string? error)
        => CallBytesOn(null, request, data, out error);

    public JsonObject? MediaProperties(int slide, int index)
        => Call(new() { ["op"] = "media_properties", ["slide"] = slide, ["index"] = index }) as JsonObject;

    public string? SetMediaProperties(int slide, int index, JsonObject properties)
    {
        // The clone leaves the caller's object untouched, and op, slide and index overwrite any
        // same-named keys it carried.
        var request = (JsonObject)properties.DeepClone();
        request["op"] = "set_media_properties";
        request["slide"] = slide;
        request["index"] = index;
        return Edit(request);
    }

    /// <summary>
    /// Only builds the request; every byte becomes a JSON number from 0 to 255, so the payload is
    /// several times the media size.
    /// </summary>
    public JsonObject MediaInsertRequest(bool video, byte[] bytes, string ext, byte[] poster) => new() {
        ["op"] = video ? "insert_video" : "insert_audio",
        ["ext"] = ext,
        ["bytes"] = new JsonArray([.. bytes.Select(b => (JsonNode)(int)b)]),
        ["poster"] = new JsonArray([.. poster.Select(b => (JsonNode)(int)b)]),
    };

    public JsonArray TableStyles() => Call(new() { ["op"] = "table_styles" }) as JsonArray ?? [];

    public JsonObject TableOptions(int slide, int index)
        => Call(new() { ["op"] = "table_options", ["slide"] = slide, ["index"] = index })
           as JsonObject ?? new();

    public JsonArray PictureCrop(int slide, int index)
        => Call(new() { ["op"] = "picture_crop", ["slide"] = slide, ["index"] = index })
           as JsonArray ?? [];

    /// <summary>
    /// A reply that is not a string yields "".
    /// </summary>
    public string AltText(int slide, int index)
        => Call(new() { ["op"] = "alt_text", ["slide"] = slide, ["index"] = index })
           is JsonValue value && value.TryGetValue<string>(out string? text)
        ? text : "";

    public JsonArray AdvancedAnimations(int slide)
        => Call(new() { ["op"] = "advanced_animations", ["slide"] = slide }) as JsonArray ?? [];
    /// <summary>
    /// A null trigger is sent as JSON null; the arrays are cloned because a JsonNode can belong to
    /// only one parent.
    /// </summary>
    public string? SetAdvancedAnimation(int slide, int id, int spid, JsonArray points,
        int? trigger, string property, JsonArray frames, uint duration)
        => Edit(new() { ["op"] = "set_advanced_animation", ["slide"] = slide, ["id"] = id,
            ["spid"] = spid, ["points"] = points.DeepClone(), ["trigger"] = trigger,
            ["property"] = property, ["frames"] = frames.DeepClone(), ["dur_ms"] = duration });
    public string? DeleteAdvancedAnimation(int slide, int id)
        => Edit(new() { ["op"] = "delete_advanced_animation", ["slide"] = slide, ["id"] = id });

    /// <summary>
    /// The object is returned only when its "warp" is a plain value, otherwise null.
    /// </summary>
    public JsonObject? WordArt(int slide, int index)
        => Call(new() { ["op"] = "wordart", ["slide"] = slide, ["index"] = index }) as JsonObject
            is { } o && o["warp"] is JsonValue ? o : null;
    /// <summary>
    /// The object is returned only when "nodes" is an array, otherwise null.
    /// </summary>
    public JsonObject? SmartArtData(int slide, int index)
        => Call(new() { ["op"] = "smartart_data", ["slide"] = slide, ["index"] = index }) as JsonObject
            is { } o && o["nodes"] is JsonArray ? o : null;
    public string? SetWordArt(int slide, int index, string text, string warp)
        => Edit(new() { ["op"] = "set_wordart", ["slide"] = slide, ["index"] = index,
            ["text"] = text, ["warp"] = warp });
    public string? SetSmartArtData(int slide, int index, bool vertical, IEnumerable<string> nodes)
        => Edit(new() { ["op"] = "set_smartart_data", ["slide"] = slide, ["index"] = index,
            ["vertical"] = vertical,
            ["nodes"] = new JsonArray([.. nodes.Select(n => (JsonNode?)n)]) });

    public JsonArray Shapes(int slide)
        => Call(new() { ["op"] = "shapes", ["slide"] = slide }) as JsonArray ?? [];

    public string? RenameShape(int slide, int index, string name)
        => Edit(new() { ["op"] = "rename_shape", ["slide"] = slide, ["index"] = index,
            ["name"] = name });

    public string? SetShapesHidden(int slide, IEnumerable<int> indices, bool hidden)
        => Edit(new() { ["op"] = "set_shapes_hidden", ["slide"] = slide,
            ["indices"] = new JsonArray([.. indices.Select(i => JsonValue.Create(i))]),
            ["hidden"] = hidden });

    public JsonArray Sections()
        => Call(new() { ["op"] = "sections" }) as JsonArray ?? [];

    public string? AddSection(int at, string name)
        => Edit(new() { ["op"] = "add_section", ["at"] = at, ["name"] = name });

    /// <summary>
    /// The section index is sent under the key "k".
    /// </summary>
    public string? RenameSection(int index, string name)
        => Edit(new() { ["op"] = "rename_section", ["k"] = index, ["name"] = name });

    public string? RemoveSection(int index)
        => Edit(new() { ["op"] = "remove_section", ["k"] = index });

    public JsonArray MasterShapes(int master)
        => Call(new() { ["op"] = "master_shapes", ["master"] = master }) as JsonArray ?? [];

    public JsonArray LayoutShapes(int layout)
        => Call(new() { ["op"] = "layout_shapes", ["layout"] = layout }) as JsonArray ?? [];

    /// <summary>
    /// Null when the reply is missing or not an integer.
    /// </summary>
    public int? LayoutMaster(int layout)
        => Call(new() { ["op"] = "layout_master", ["layout"] = layout })
           is JsonValue value && value.TryGetValue<int>(out int index) ? index : null;

    /// <summary>
    /// The background is cloned so the caller's node keeps its own parent.
    /// </summary>
    public string? TemplateBackground(bool master, int index, JsonNode background)
        => Edit(new() { ["op"] = "set_template_background", ["master"] = master, ["index"] = index,
            ["bg"] = background.DeepClone() });

    /// <summary>
    /// The picture bytes are sent as a JSON array of integers, as in MediaInsertRequest.
    /// </summary>
    public string? TemplatePicture(bool master, int index, byte[] bytes, string ext)
        => Edit(new() { ["op"] = "set_template_background_picture", ["master"] = master,
            ["index"] = index, ["bytes"] = new JsonArray([.. bytes.Select(b => (JsonNode?)(int)b)]),
            ["ext"] = ext });
}
