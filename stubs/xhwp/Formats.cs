// A plain stand-in for the xhwp engine: its small fixed tables (formats, read codes, open messages,
// privacy kinds, cross-reference contents, manuscript papers), routing, page numbers, GIF, the seal
// image and mail-merge sources. The formats are what the stand-in reads and writes: its plain
// document (as HWP and HWPX), its CSV workbook, its deck, PDF, and pages as PNG (write only).
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwpStub;

sealed class Gif(int w, int h, bool looped, bool transparent)
{
    public readonly int W = w, H = h;
    public readonly bool Looped = looped, Transparent = transparent;
    public readonly List<(byte[] Rgba, uint Delay)> Frames = [];
}

static unsafe class FormatExports
{
    static JsonObject Format(string format, string name, string[] exts, bool read, bool write, bool perPage = false) => new()
    {
        ["format"] = format, ["name"] = name, ["exts"] = new JsonArray(exts.Select(e => (JsonNode)e).ToArray()),
        ["win_open"] = read, ["win_save"] = write, ["read"] = read, ["write"] = write, ["per_page"] = perPage,
    };

    [UnmanagedCallersOnly(EntryPoint = "xhwp_convert_formats_json")]
    static sbyte* ConvertFormats() => N.Json(new JsonArray(
        Format("hwpx", "한글 문서 (평문)", ["hwpx", "hwp", "txt"], true, true),
        Format("csv", "CSV 통합 문서", ["csv"], true, true),
        Format("deck", "프레젠테이션 (평문)", ["xdeck"], true, true),
        Format("pdf", "PDF 문서", ["pdf"], true, true, true),
        Format("png", "PNG 그림", ["png"], false, true, true)));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_doc_read_codes_json")]
    static sbyte* ReadCodes() => N.Json(new JsonArray(new JsonObject { ["code"] = "utf-8", ["name"] = "유니코드 (UTF-8)" }));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_open_messages_json")]
    static sbyte* OpenMessages() => N.Json(new JsonObject
    {
        ["empty"] = "빈 파일은 문서가 아닙니다.", ["not_text"] = "문서 형식을 알 수 없습니다 (평문 문서가 아닙니다).",
        ["locked"] = "암호가 걸린 문서입니다.", ["wrong_password"] = "암호가 맞지 않습니다.",
    });

    [UnmanagedCallersOnly(EntryPoint = "xhwp_privacy_kinds_json")]
    static sbyte* PrivacyKinds() => N.Json(new JsonArray(
        new JsonObject { ["kind"] = "phone", ["name"] = "전화번호" }, new JsonObject { ["kind"] = "email", ["name"] = "전자 우편" },
        new JsonObject { ["kind"] = "rrn", ["name"] = "주민등록번호" }, new JsonObject { ["kind"] = "card", ["name"] = "카드 번호" }));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_xref_contents_json")]
    static sbyte* XrefContents(sbyte* kind) => N.Json(new JsonArray((N.S(kind) switch
    {
        "headings" => new[] { "text", "page", "number" },
        "bookmarks" => new[] { "text", "page" },
        _ => [],
    }).Select(x => (JsonNode)x).ToArray()));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_manuscript_list_json")]
    static sbyte* ManuscriptList() => N.Json(new JsonArray(
        new JsonObject { ["name"] = "200자 원고지", ["rows"] = 10, ["cols"] = 20 },
        new JsonObject { ["name"] = "400자 원고지", ["rows"] = 20, ["cols"] = 20 }));

    static readonly List<JsonNode?> Roman = [];

    [UnmanagedCallersOnly(EntryPoint = "xhwp_set_roman_user_json")]
    static nuint SetRomanUser(sbyte* json)
    {
        if (N.J(json) is not JsonArray a) return 0;
        lock (Roman) { Roman.Clear(); Roman.AddRange(a.Select(x => x?.DeepClone())); return (nuint)Roman.Count; }
    }

    /// <summary>Numbering: 0 Arabic, 1 circled, 2 Roman upper, 3 Roman lower, 4 Latin upper, 5 Latin lower,
    /// 8 Hangul 가나다; prefix and suffix are characters (0 for none).</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_page_number_text")]
    static sbyte* PageNumberText(uint n, uint format, uint prefix, uint suffix, uint side)
    {
        static string RomanOf(uint v)
        {
            var sb = new StringBuilder();
            foreach (var (k, s) in new[] { (1000u, "M"), (900u, "CM"), (500u, "D"), (400u, "CD"), (100u, "C"), (90u, "XC"), (50u, "L"), (40u, "XL"), (10u, "X"), (9u, "IX"), (5u, "V"), (4u, "IV"), (1u, "I") })
                while (v >= k) { sb.Append(s); v -= k; }
            return sb.ToString();
        }
        string Letters(string set) => n == 0 ? "0" : new string(set[(int)((n - 1) % (uint)set.Length)], (int)((n - 1) / (uint)set.Length) + 1);
        var text = format switch
        {
            1 when n is >= 1 and <= 20 => ((char)(0x2460 + n - 1)).ToString(),
            2 => RomanOf(n), 3 => RomanOf(n).ToLowerInvariant(),
            4 => Letters("ABCDEFGHIJKLMNOPQRSTUVWXYZ"), 5 => Letters("abcdefghijklmnopqrstuvwxyz"),
            8 => Letters("가나다라마바사아자차카타파하"),
            _ => n.ToString(CultureInfo.InvariantCulture),
        };
        string C(uint c) => c == 0 ? "" : char.ConvertFromUtf32((int)c);
        return N.Str(C(prefix) + text + C(suffix));
    }

    /// <summary>{format, kind} from the bytes (and the name's extension where the bytes do not tell).</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_open_route")]
    static sbyte* OpenRoute(byte* data, nuint len, sbyte* name)
    {
        var b = N.Span(data, len).ToArray();
        var ext = Path.GetExtension(N.S(name) ?? "").ToLowerInvariant();
        string KindOf() => ext switch { ".docx" or ".docm" or ".doc" => "document", ".xlsx" or ".xlsm" or ".xls" => "workbook", ".pptx" or ".ppt" => "presentation", _ => "unknown" };
        bool Has(string s) => b.AsSpan().IndexOf(Encoding.UTF8.GetBytes(s)) >= 0;
        var (format, kind) =
            b.AsSpan().StartsWith("PK\x03\x04"u8) && Has("word/document.xml") ? ("docx", "document")
            : b.AsSpan().StartsWith(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }) && b.AsSpan().IndexOf(Encoding.Unicode.GetBytes("EncryptedPackage")) >= 0 ? ("ooxml-encrypted", KindOf())
            : b.AsSpan().StartsWith("%PDF-"u8) ? ("pdf", "pdf")
            : Doc.IsLocked(b) ? ("hwpx", "document")
            : Deck.IsDeck(b) ? ("deck", "presentation")
            : b.Length > 0 && !b.Contains((byte)0) && ext == ".csv" ? ("csv", "workbook")
            : Doc.Parse(b, out _) != null ? ("hwpx", "document")
            : ("unknown", "unknown");
        return N.Json(new JsonObject { ["format"] = format, ["kind"] = kind });
    }

    // ---- GIF ----

    [UnmanagedCallersOnly(EntryPoint = "xhwp_gif_new")]
    static XhwpGif* GifNew(ushort w, ushort h, byte looped, byte transparent) =>
        w == 0 || h == 0 ? null : (XhwpGif*)N.Handle(new Gif(w, h, looped != 0, transparent != 0));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_gif_add")]
    static byte GifAdd(XhwpGif* g, byte* rgba, nuint len, uint delay)
    {
        var gif = N.Get<Gif>(g);
        if (len != (nuint)(gif.W * gif.H * 4)) return 0;
        gif.Frames.Add((N.Span(rgba, len).ToArray(), delay));
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_gif_frames")] static uint GifFrames(XhwpGif* g) => (uint)N.Get<Gif>(g).Frames.Count;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_gif_finish")]
    static byte* GifFinish(XhwpGif* g, nuint* len)
    {
        var gif = N.Get<Gif>(g);
        return N.Bytes(Images.Gif(gif.W, gif.H, gif.Frames, gif.Looped, gif.Transparent), len);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_gif_free")] static void GifFree(XhwpGif* g) => N.Free(g);

    // ---- seal ----

    /// <summary>A seal of spec {text, size (px), shape: "circle" | "square", color "#RRGGBB"}: a ring of
    /// the shape, and the text's characters laid out in boxes, a column of two per row, right to left.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_seal_png")]
    static byte* SealPng(XhwpFonts* fonts, sbyte* spec, sbyte* font, nuint* len, sbyte** err)
    {
        var o = N.J(spec) as JsonObject;
        var text = (string?)o?["text"] ?? "";
        if (text.Trim().Length == 0) { N.Err(err, "인영에 넣을 글자가 없습니다."); return null; }
        int size = Math.Clamp((int)(N.Num(o!["size"]) is > 0 and var sz ? sz : 120), 16, 1024);
        bool circle = (string?)o["shape"] != "square";
        var hex = ((string?)o["color"] ?? "#CC0000").TrimStart('#');
        uint rgb = uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var v) ? v : 0xCC0000;
        var px = new byte[size * size * 4];
        void Dot(int x, int y)
        {
            var i = (y * size + x) * 4;
            (px[i], px[i + 1], px[i + 2], px[i + 3]) = ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        }
        double c = (size - 1) / 2.0, ring = Math.Max(2, size / 16.0);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                double d = circle ? Math.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) : Math.Max(Math.Abs(x - c), Math.Abs(y - c));
                if (d <= c && d > c - ring) Dot(x, y);
            }
        var chars = text.Where(ch => !char.IsWhiteSpace(ch)).ToArray();
        int cols = (chars.Length + 1) / 2, rows = Math.Min(2, chars.Length);
        double inner = (c - ring) * (circle ? 1.2 : 1.6), cw = inner / cols, ch2 = inner / rows;
        for (int k = 0; k < chars.Length; k++)
        {
            int col = cols - 1 - k / 2, row = k % 2;
            int x0 = (int)(c - inner / 2 + col * cw + cw * 0.15), y0 = (int)(c - inner / 2 + row * ch2 + ch2 * 0.15);
            for (int y = y0; y < y0 + ch2 * 0.7 && y < size; y++)
                for (int x = x0; x < x0 + cw * 0.7 && x < size; x++) Dot(x, y);
        }
        return N.Bytes(Images.Png(size, size, px), len);
    }

    // ---- mail-merge sources ----

    [UnmanagedCallersOnly(EntryPoint = "xhwp_mailmerge_source_json")]
    static sbyte* MailMergeSource(byte* data, nuint len, sbyte* kind)
    {
        if (N.S(kind) != "csv") return N.Json(new JsonObject { ["error"] = $"읽을 수 없는 원본 종류입니다: {N.S(kind)}" });
        string text;
        try { text = new UTF8Encoding(false, true).GetString(N.Span(data, len)).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return N.Json(new JsonObject { ["error"] = "글자로 읽을 수 없는 파일입니다." }); }
        if (text.Contains('\0')) return N.Json(new JsonObject { ["error"] = "글자로 읽을 수 없는 파일입니다." });
        var rows = Csv.Parse(text, ',');
        return N.Json(new JsonObject
        {
            ["fields"] = new JsonArray(rows.FirstOrDefault()?.Select(f => (JsonNode)f).ToArray() ?? []),
            ["records"] = new JsonArray(rows.Skip(1).Select(r => (JsonNode)new JsonArray(r.Select(f => (JsonNode)f).ToArray())).ToArray()),
        });
    }
}

static class Csv
{
    /// <summary>RFC 4180 rows: quoted fields may hold the delimiter, quotes ("") and newlines. A blank
    /// line is an empty row; only a final line end adds none.</summary>
    public static List<List<string>> Parse(string text, char delim)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false, any = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else field.Append(c);
                continue;
            }
            if (c == '"') { quoted = true; any = true; }
            else if (c == delim) { row.Add(field.ToString()); field.Clear(); any = true; }
            else if (c is '\n' or '\r')
            {
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                row.Add(field.ToString()); rows.Add(row);
                row = []; field.Clear(); any = false;
            }
            else { field.Append(c); any = true; }
        }
        if (any || field.Length > 0) { row.Add(field.ToString()); rows.Add(row); }
        return rows;
    }

    public static string Field(string f, char delim) =>
        f.IndexOfAny([delim, '"', '\n', '\r']) >= 0 ? "\"" + f.Replace("\"", "\"\"") + "\"" : f;
}

/// <summary>The stand-in's deck form: JSON text that opens with {"xdeck": version, …}.</summary>
static class Deck
{
    public static readonly byte[] Magic = "{\"xdeck\":"u8.ToArray();
    public static bool IsDeck(ReadOnlySpan<byte> b) => b.StartsWith(Magic);
}
