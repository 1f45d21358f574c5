/*
 * Wraps one natively opened PDF document in a SafeHandle. Open creates it, and every instance
 * method goes through Use, which takes a per-document lock and a handle reference before the
 * native call. Results come back as JSON text, byte buffers or 4-byte pixel buffers, which are
 * copied into managed objects. Static members set up process-wide fonts once, and they run PDF or
 * image import without a document handle.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwp.Core;

/// <summary>描画結果の画素（<paramref name="Width"/>×<paramref name="Height"/>、1 画素 4 バイト）。</summary>
public sealed record PdfPixels(int Width, int Height, byte[] Bgra);

/// <summary>PDF を開けなかったときの例外。</summary>
public sealed class PdfOpenException : Exception
{
    /// <summary>
    /// Reason holds the same text that goes to the base message.
    /// </summary>
    public PdfOpenException(string reason) : base(reason) => Reason = reason;

    public string Reason { get; }
}

/// <summary>
/// pdfium で開いた PDF 1 文書のマネージドラッパ。呼出しは 1 ハンドルにつき 1 本ずつ直列化する
/// （pdfium は thread safe でない）。
/// </summary>
public sealed partial class CorePdf : SafeHandle
{
    /// <summary><see cref="SetupFonts"/> を適用済みか（全文書共通）。</summary>
    static bool _fontsSet;

    /// <summary>pdfium は thread safe でない。同時呼出しをここで直列化する。</summary>
    readonly object _gate = new();

    /// <summary>
    /// Private: Open is the only caller shown, and it constructs an instance only after the native
    /// open returns a non-null document.
    /// </summary>
    unsafe CorePdf(XhwpPdfDoc* d)
        : base(IntPtr.Zero, ownsHandle: true) => SetHandle((nint)d);

    public override bool IsInvalid => handle == IntPtr.Zero;
    /// <summary>
    /// SafeHandle calls this once, when the last reference is released, to free the native
    /// document.
    /// </summary>
    protected override unsafe bool ReleaseHandle()
    {
        Xhwp.xhwp_pdfdoc_free((XhwpPdfDoc*)handle);
        return true;
    }

    /// <summary>pdfium が参照するフォントディレクトリを置換する。設定はプロセス全体に効く。</summary>
    public static unsafe void SetFontDirs(IEnumerable<string> dirs)
    {
        // The directories travel as one newline-separated string, so the list ["a", "b"] is sent
        // as "a\nb".
        fixed (byte* p = CoreConvert.Utf8(string.Join("\n", dirs))) Xhwp.xhwp_pdf_set_font_dirs((sbyte*)p);
    }

    /// <summary>
    /// フォント設定を 1 度だけ適用する（2 回目以降は空文字を返す）。<see cref="FontGate"/> で呼出しを直列化する。
    /// 返り値は適用したディレクトリとフェイスの報告。
    /// </summary>
    public static string SetupFonts(string? fontRoot)
    {
        lock (FontGate)
        {
            // _fontsSet is set before any work is done, so if a later step throws, later calls
            // still return "" and never retry.
            if (_fontsSet) return "";
            _fontsSet = true;
            var dirs = new List<string>();
            // fontRoot is added only when it exists, and the user font directory is always added,
            // so dirs holds one or two entries.
            if (fontRoot != null && Directory.Exists(fontRoot)) dirs.Add(fontRoot);
            dirs.Add(FontCatalog.UserFontDir);
            SetFontDirs(dirs);
            var report = new StringBuilder(string.Join(" · ", dirs));
            var win = Path.Combine(Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows", "Fonts");
            // Within each group, candidates are tried in table order. The loop breaks at the first
            // file that exists and that native code accepts, so a group with no match is simply
            // left out of the report.
            foreach (var (g, bold, names) in GenericFaces)
                foreach (var name in names)
                {
                    var p = Path.Combine(win, name);
                    if (File.Exists(p) && SetGenericFont(g, bold, p))
                    {
                        // Example: if malgun.ttf is accepted for the regular sans group, the
                        // report gains " · korean-sans=malgun.ttf". Bold entries insert " bold"
                        // after the group name.
                        report.Append($" · {g}{(bold ? " bold" : "")}={name}");
                        break;
                    }
                }
            foreach (var (grp, names) in CjkFaces)
                foreach (var name in names)
                {
                    // Rooted names are used as they are. Names starting with compat resolve under
                    // fontRoot, or become "" and are skipped when fontRoot is null. All other
                    // names resolve under the Windows Fonts folder.
                    var p = Path.IsPathRooted(name) ? name
                        : name.StartsWith("compat") ? (fontRoot is null ? "" : Path.Combine(fontRoot, name))
                        : Path.Combine(win, name);
                    if (p.Length == 0 || !File.Exists(p)) continue;
                    if (!SetGenericFont(grp, false, p)) continue;
                    // Only the final path component of the candidate is added to the report.
                    report.Append($" · {grp}={Path.GetFileName(name)}");
                    break;
                }
            return report.ToString();
        }
    }

    /// <summary>
    /// A static lock shared by all callers of SetupFonts; it guards _fontsSet and the process-wide
    /// native font state.
    /// </summary>
    static readonly object FontGate = new();

    // 総称フェイスごとの候補（Windows のフォントフォルダから先に見つかったものを使う）。
    static readonly (string grp, bool bold, string[] faces)[] GenericFaces =
    [
        ("korean-sans", false, ["malgun.ttf", "NotoSansKR-VF.ttf"]),
        ("korean-sans", true, ["malgunbd.ttf"]),
        ("korean-serif", false, ["batang.ttc", "HANBatang.ttf", "NotoSerifKR-VF.ttf"]),
        ("korean-serif", true, ["HANBatangB.ttf"]),
        ("korean-mono", false, ["gulim.ttc", "malgun.ttf"]),
    ];

    // 「compat」で始まる名前はフォント資材ルート直下、それ以外は Windows のフォントフォルダ。
    static readonly (string grp, string[] faces)[] CjkFaces =
    [
        ("chinese", ["compat\\xc-serif-sc-a.otf", "simsun.ttc", "msyh.ttc"]),
        ("japanese", ["compat\\xc-serif-jp-a.otf", "msmincho.ttc", "YuGothR.ttc", "msgothic.ttc"]),
    ];

    /// <summary>文書情報 JSON（<c>{ok, pageCount, pages:[{width,height,rotation}], meta, hasText, tagged}</c>）。</summary>
    public unsafe JsonObject Info() => Use(p =>
        (JsonNode.Parse(CoreConvert.Take(Xhwp.xhwp_pdfdoc_info_json(P(p))) ?? "{}") as JsonObject) ?? new JsonObject());

    /// <summary>ページ数。</summary>
    public unsafe int PageCount => Use(p => (int)Xhwp.xhwp_pdfdoc_page_count(P(p)));

    /// <summary>ページの大きさと回転。範囲外は <see langword="null"/>。</summary>
    public unsafe (float W, float H, int Rotation)? PageSize(int page) => Use(p =>
    {
        float w, h;
        uint r;
        // A zero native return gives null, and w, h and r are then left unused.
        if (Xhwp.xhwp_pdfdoc_page_size(P(p), (uint)page, &w, &h, &r) == 0u) return default((float, float, int)?);
        return (w, h, (int)r);
    });

    /// <summary><paramref name="scale"/> 倍で描いたページの画素。失敗は <see langword="null"/>。</summary>
    public unsafe PdfPixels? Render(int page, float scale) => Use(p =>
    {
        uint w, h; nuint len;
        // Pixels takes the returned buffer, checks its size, copies and converts it, and frees the
        // native memory.
        return Pixels(Xhwp.xhwp_pdfdoc_render(P(p), (uint)page, scale, &w, &h, &len), w, h, len);
    });

    /// <summary>1 ページを maxW×maxH に収めて描く。</summary>
    public unsafe PdfPixels? RenderFit(int page, int maxW, int maxH) => Use(p =>
    {
        uint w, h; nuint len;
        // Bounds below 1 are raised to 1, so a zero or negative request still asks for at least a
        // 1×1 fit.
        return Pixels(Xhwp.xhwp_pdfdoc_render_fit(P(p), (uint)page, (uint)Math.Max(1, maxW), (uint)Math.Max(1, maxH), &w, &h, &len), w, h, len);
    });

    /// <summary>
    /// ページを <paramref name="scale"/> 倍で描いたときの (<paramref name="x"/>,<paramref name="y"/>) 起点 <paramref name="tw"/>×<paramref name="th"/> 画素のタイル。
    /// </summary>
    public unsafe PdfPixels? RenderTile(int page, float scale, int x, int y, int tw, int th) => Use(p =>
    {
        uint w, h; nuint len;
        return Pixels(Xhwp.xhwp_pdfdoc_render_tile(P(p), (uint)page, scale, (uint)x, (uint)y, (uint)tw, (uint)th, &w, &h, &len), w, h, len);
    });

    /// <summary>
    /// Converts a native buffer of 4 bytes per pixel into PdfPixels. A null pointer, a zero
    /// dimension or a buffer shorter than w*h*4 gives null. Whenever the pointer is non-null,
    /// finally frees the native buffer with the original len.
    /// </summary>
    static unsafe PdfPixels? Pixels(byte* p, uint w, uint h, nuint len)
    {
        if (p is null) return null;
        try
        {
            // Example: w=2 and h=3 need a len of at least 24. Extra trailing bytes are ignored,
            // because only w*h*4 bytes are copied.
            if (w == 0 || h == 0 || len < (nuint)w * h * 4) return null;
            // B と R を入れ替え、アルファを不透明に固定する。
            var data = new ReadOnlySpan<byte>(p, checked((int)((nuint)w * h * 4))).ToArray();
            // Viewing the copied bytes as uint lets each pixel be rewritten in place. The checked
            // cast on the line above throws OverflowException if the byte count exceeds
            // int.MaxValue, and finally still frees the buffer.
            var px = MemoryMarshal.Cast<byte, uint>(data.AsSpan());
            for (var i = 0; i < px.Length; i++)
            {
                var v = px[i];
                // On a little-endian machine, bytes [0x33,0x22,0x11,0x80] read as 0x80112233 and
                // become 0xFF332211, stored as [0x11,0x22,0x33,0xFF]. Bytes 0 and 2 swap, byte 1
                // stays, and byte 3 becomes 0xFF.
                px[i] = 0xFF000000u | (v & 0x0000FF00u) | ((v & 0x000000FFu) << 16) | ((v >> 16) & 0x000000FFu);
            }
            return new PdfPixels((int)w, (int)h, data);
        }
        finally { Xhwp.xhwp_bytes_free(p, len); }
    }

    /// <summary>注釈を描くかを切り替える。</summary>
    public unsafe void SetAnnotations(bool on) => Use(p =>
    {
        Xhwp.xhwp_pdfdoc_set_annotations(P(p), (byte)(on ? 1 : 0));
        // Use always needs a result value, so this setter returns a dummy 0.
        return 0;
    });

    /// <summary>1 ページのテキスト（選択・検索の素材）。</summary>
    public unsafe JsonObject Text(int page) => Use(p =>
        (JsonNode.Parse(CoreConvert.Take(Xhwp.xhwp_pdfdoc_text_json(P(p), (uint)page)) ?? "{}") as JsonObject) ?? new JsonObject());

    /// <summary>1 ページ内検索。</summary>
    public unsafe JsonArray Find(int page, string query, bool matchCase, bool wholeWord)
    {
        // The query is encoded before Use takes the lock.
        var q = CoreConvert.Utf8(query);
        return Use(p =>
        {
            // A null native result parses as "[]", and a result that is not an array also gives an
            // empty JsonArray.
            fixed (byte* pq = q)
                return (JsonNode.Parse(CoreConvert.Take(Xhwp.xhwp_pdfdoc_find_json(P(p), (uint)page, (sbyte*)pq, (byte)(matchCase ? 1 : 0), (byte)(wholeWord ? 1 : 0))) ?? "[]") as JsonArray) ?? new JsonArray();
        });
    }

    /// <summary>しおり（入れ子の <c>{title, page, children}</c>）。</summary>
    public unsafe JsonArray Outline() => Use(p =>
        (JsonNode.Parse(CoreConvert.Take(Xhwp.xhwp_pdfdoc_outline_json(P(p))) ?? "[]") as JsonArray) ?? new JsonArray());

    /// <summary>ページのリンク（JSON）。</summary>
    public unsafe JsonObject Links(int page) => Use(p =>
        (JsonNode.Parse(CoreConvert.Take(Xhwp.xhwp_pdfdoc_links_json(P(p), (uint)page)) ?? "{}") as JsonObject) ?? new JsonObject());

    /// <summary>文書が編集可能か。</summary>
    public unsafe bool Editable => Use(p => Xhwp.xhwp_pdfdoc_editable(P(p)) != 0);

    /// <summary>
    /// JSON の要求を native 側へ渡し、結果の JSON を返す。結果が無ければ <c>{"ok":false,"error":"null"}</c>。
    /// </summary>
    public unsafe JsonNode Call(JsonObject req)
    {
        var j = CoreConvert.Utf8(req.ToJsonString());
        return Use(p =>
        {
            // If native code returns null, "null" parses to a null node and the error object is
            // returned instead. Any other JSON kind, arrays included, is returned exactly as
            // parsed.
            fixed (byte* pj = j)
                return JsonNode.Parse(CoreConvert.Take(Xhwp.xhwp_pdfdoc_call(P(p), (sbyte*)pj)) ?? "null")
                    ?? new JsonObject { ["ok"] = false, ["error"] = "null" };
        });
    }

    /// <summary>他の PDF（のページ）を <paramref name="at"/> の位置へ挿入する。</summary>
    public JsonObject InsertFile(int at, ReadOnlySpan<byte> pdf, string? password, IEnumerable<int>? pages)
    {
        // The span is copied to an array because a ReadOnlySpan, as a ref struct, cannot be
        // captured by the lambda passed to Use.
        var bytes = pdf.ToArray();
        var pw = CoreConvert.Utf8(password ?? "");
        // A null pages list sends an empty string rather than JSON. Otherwise the indexes are sent
        // as a JSON array, so pages 0 and 2 become "[0,2]".
        var pj = CoreConvert.Utf8(pages is null ? "" :
            new JsonArray([.. pages.Select(i => (JsonNode)i)]).ToJsonString());
        return Use(h =>
        {
            unsafe { fixed (byte* pb = bytes, pw2 = pw, pj2 = pj) return Obj(Xhwp.xhwp_pdfdoc_insert_file(P(h), (uint)at, pb, (nuint)bytes.Length, (sbyte*)pw2, (sbyte*)pj2)); }
        });
    }

    /// <summary>画像を <paramref name="at"/> の位置へ挿入する。<paramref name="data"/> は <paramref name="rgba"/> なら生 RGBA の <paramref name="w"/>×<paramref name="h"/>、でなければ JPEG。</summary>
    public unsafe JsonObject InsertImage(int at, byte[] data, bool rgba, int w = 0, int h = 0)
    {
        var kind = CoreConvert.Utf8(rgba ? "rgba" : "jpeg");
        return Use(p =>
        {
            // A negative at is clamped to 0. The w and h values are sent whatever the image kind
            // is.
            fixed (byte* pb = data, pk = kind)
                return Obj(Xhwp.xhwp_pdfdoc_insert_image(P(p), (uint)Math.Max(0, at), (sbyte*)pk, pb, (nuint)data.Length, (uint)w, (uint)h));
        });
    }

    /// <summary>保存用のバイト列。失敗は空配列。</summary>
    public unsafe byte[] Save() => Use(p =>
    {
        nuint len;
        var b = Xhwp.xhwp_pdfdoc_save(P(p), &len);
        // A null native buffer returns an empty array instead of throwing.
        return b is null ? [] : CoreView.TakeBytes(b, len);
    });

    /// <summary>現在の文書のバイト列。失敗は空配列。</summary>
    public unsafe byte[] Current() => Use(p =>
    {
        nuint len;
        var b = Xhwp.xhwp_pdfdoc_current(P(p), &len);
        return b is null ? [] : CoreView.TakeBytes(b, len);
    });

    /// <summary>ページを抜き出した別 PDF（失敗で throw）。</summary>
    public unsafe byte[] Extract(IEnumerable<int> pages)
    {
        var pj = CoreConvert.Utf8(new JsonArray([.. pages.Select(i => (JsonNode)i)]).ToJsonString());
        return Use(p =>
        {
            nuint len; sbyte* err = null;
            byte* b;
            fixed (byte* pj2 = pj) b = Xhwp.xhwp_pdfdoc_extract(P(p), (sbyte*)pj2, &len, &err);
            // Throwing here is allowed: the finally in Use releases the handle reference, and the
            // lock is exited as the exception leaves. The native error text is used, or "extract"
            // when there is none.
            if (b is null) throw new InvalidDataException(CoreConvert.Take(err) ?? "extract");
            return CoreView.TakeBytes(b, len);
        });
    }

    /// <summary>HWPX を PDF へ取り込む。</summary>
    public static byte[] ImportHwpx(ReadOnlySpan<byte> bytes, CoreFonts fonts, string? password) =>
        Import(bytes, fonts, password, false);

    /// <summary>PDF を開く。開けなければ <see cref="PdfOpenException"/>（エンジンの理由付き）。</summary>
    public static unsafe CorePdf Open(ReadOnlySpan<byte> bytes, string? password = null)
    {
        sbyte* err = null;
        XhwpPdfDoc* d;
        // A null password leaves pw as a null array. A fixed statement over a null array yields a
        // null pointer, so native code receives no password string at all rather than an empty
        // one.
        var pw = password is null ? null : CoreConvert.Utf8(password);
        fixed (byte* pb = bytes, pp = pw) d = Xhwp.xhwp_pdfdoc_open(pb, (nuint)bytes.Length, (sbyte*)pp, &err);
        if (d is null) throw new PdfOpenException(CoreView.Error(err));
        return new CorePdf(d);
    }

    /// <summary>
    /// エンジンの取り込み器で PDF（<paramref name="image"/> なら画像）を HWPX（形式 1）にする。OCR コールバックは無し。
    /// 失敗は <see cref="InvalidDataException"/>。
    /// </summary>
    public static unsafe byte[] Import(ReadOnlySpan<byte> bytes, CoreFonts fonts, string? password, bool image)
    {
        // A null password serializes as {"password":null}.
        var opts = CoreConvert.Utf8(new JsonObject { ["password"] = password }.ToJsonString());
        nuint len; sbyte* err = null;
        byte* b;
        fixed (byte* pb = bytes, po = opts)
            b = image
                ? Xhwp.xhwp_image_import(pb, (nuint)bytes.Length, null, null, (sbyte*)po, 1, &len, &err)
                : Xhwp.xhwp_pdf_import(pb, (nuint)bytes.Length, fonts.Ptr, null, null, (sbyte*)po, 1, &len, &err);
        if (b is null) throw new InvalidDataException(CoreView.Error(err));
        return CoreView.TakeBytes(b, len);
    }

    /// <summary>総称フェイス <paramref name="group"/> にフォントファイルを割り当てる。</summary>
    public static unsafe bool SetGenericFont(string group, bool bold, string path)
    {
        // A non-zero native result becomes true. SetupFonts treats false as a signal to try the
        // next candidate.
        fixed (byte* g = CoreConvert.Utf8(group), p = CoreConvert.Utf8(path))
            return Xhwp.xhwp_pdf_set_generic_font((sbyte*)g, (byte)(bold ? 1 : 0), (sbyte*)p) != 0;
    }

    /// <summary>
    /// Runs every call on this document one at a time through _gate, and holds a handle reference
    /// so that disposal cannot free the native document in the middle of a call. If the handle is
    /// already closed, DangerousAddRef throws ObjectDisposedException, added stays false, and
    /// nothing is released.
    /// </summary>
    T Use<T>(Func<nint, T> f)
    {
        lock (_gate)
        {
            var added = false;
            try
            {
                DangerousAddRef(ref added);
                return f(handle);
            }
            finally { if (added) DangerousRelease(); }
        }
    }

    /// <summary>
    /// Reinterprets the raw handle as the native document pointer. It is only meant to be used
    /// inside Use, while the reference is held.
    /// </summary>
    static unsafe XhwpPdfDoc* P(nint h) => (XhwpPdfDoc*)h;

    /// <summary>
    /// A null or non-object result becomes {ok:false,error:"null"}, so callers always receive an
    /// object.
    /// </summary>
    static unsafe JsonObject Obj(sbyte* s) => (JsonNode.Parse(CoreConvert.Take(s) ?? "null") as JsonObject)
        ?? new JsonObject { ["ok"] = false, ["error"] = "null" };
}
