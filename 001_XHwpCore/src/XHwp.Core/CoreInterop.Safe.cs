/*
 * Wraps the native xhwp engine for managed callers: process-wide dictionaries, the engine version,
 * a font registry, parsed documents and page layouts. Strings go to the engine as NUL-terminated
 * UTF-8, either from a pinned byte array or from co-task memory freed in a finally block. Strings
 * the engine returns are copied and then released with xhwp_string_free. CoreFonts, CoreDocument
 * and CoreLayout are SafeHandles whose ReleaseHandle calls the matching native free. A CoreLayout
 * is built from an open CoreDocument and a CoreFonts, and holds references to both.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwp.Core;

/// <summary>xhwp_dict_* — process-wide spelling/hanja dictionaries.</summary>
public static class CoreDict
{
    // dictionaries are process-wide, so they are loaded once
    private static int _loaded; // 0/1 — Interlocked.Exchange(ref _loaded, 1) == 1 ⇒ already loaded
    /// <summary>
    /// Copies a native UTF-8 string into managed memory and frees the native buffer in finally,
    /// even if the copy throws; a null pointer returns null and is not freed, so each
    /// engine-returned string must pass through here once.
    /// </summary>
    private static unsafe string? Take(sbyte* s)
    {
        if (s == null) return null;
        try { return Marshal.PtrToStringUTF8((nint)s); }
        finally { Native.Xhwp.xhwp_string_free(s); }
    }
    /// <summary>UTF-8 bytes of the string with a terminating NUL.</summary>
    private static byte[] Z(string s) => System.Text.Encoding.UTF8.GetBytes(s + "\0");

    /// <summary>Plain-TSV load; NUL-terminated.</summary>
    public static int LoadHanja(string tsv)
    {
        // Z adds the terminating NUL so the engine reads a C string; the array stays pinned only
        // for the duration of the call.
        unsafe { fixed (byte* p = Z(tsv)) return (int)Native.Xhwp.xhwp_dict_load_hanja((sbyte*)p); }
    }
    /// <summary>Load the gzipped hanja table (hanja-words.tsv.gz). `xhwp_dict_load_hanja_table`.</summary>
    public static int LoadHanjaTable(byte[] gz)
    {
        // The gzipped bytes carry an explicit length rather than a terminator; an empty array pins
        // as a null pointer with length 0. LoadAll treats the result as the number of rows loaded.
        unsafe { fixed (byte* p = gz) return (int)Native.Xhwp.xhwp_dict_load_hanja_table(p, (UIntPtr)gz.Length); }
    }
    /// <summary>Entry count of the loaded hanja table.</summary>
    public static int HanjaTableLength => (int)Native.Xhwp.xhwp_hanja_table_len();

    /// <summary>Quick-correct TSV load.</summary>
    public static int LoadQuickCorrect(string tsv, bool replace)
    {
        // The replace flag crosses the boundary as a byte, 1 for true and 0 for false.
        unsafe { fixed (byte* p = Z(tsv)) return (int)Native.Xhwp.xhwp_dict_load_quick_correct((sbyte*)p, replace ? (byte)1 : (byte)0); }
    }

    /// <summary>
    /// Hanja lookup for one word, returned as the JSON object produced by the engine (null when none).
    /// </summary>
    public static JsonObject? HanjaWindow(string word)
    {
        unsafe
        {
            fixed (byte* p = Z(word))
            {
                // Take frees the engine's JSON after copying it; a null pointer from the engine
                // makes the method return null.
                string? j = Take(Native.Xhwp.xhwp_hanja_window_json((sbyte*)p));
                // A JSON value that is not an object, such as an array, also yields null through
                // the cast, while malformed text throws from JsonNode.Parse.
                return j == null ? null : JsonNode.Parse(j) as JsonObject;
            }
        }
    }

    /// <summary>
    /// Load all known dictionaries from a resource directory containing any of:
    /// • hanja-words.tsv.gz — full word→hanja table
    /// • hanja-words-own.tsv — used when the table is missing or empty
    /// • hanja-chars.tsv — one-char map
    /// • quick-correct.tsv — quick-correct preset
    ///
    /// Missing files are skipped. Only the first call loads; later calls return immediately.
    /// </summary>
    public static void LoadAll(string dir)
    {
        // The flag is set before any file is read, so a concurrent second call returns at once
        // even while the first is still loading, and a load that throws is never retried.
        if (Interlocked.Exchange(ref _loaded, 1) == 1) return;
        int tableRows = 0;
        string p1 = Path.Combine(dir, "hanja-words.tsv.gz");
        if (File.Exists(p1)) tableRows = LoadHanjaTable(File.ReadAllBytes(p1));
        string p2 = Path.Combine(dir, "hanja-words-own.tsv");
        // The own word list is a fallback: if the gz table is missing, tableRows stays 0 and this
        // file is loaded; if the table returned 0 rows it is loaded as well.
        if (tableRows == 0 && File.Exists(p2)) LoadHanja(File.ReadAllText(p2));
        string p3 = Path.Combine(dir, "hanja-chars.tsv");
        // The one-char map goes through the same LoadHanja entry point and is loaded whatever the
        // word table returned.
        if (File.Exists(p3)) LoadHanja(File.ReadAllText(p3));
        string p4 = Path.Combine(dir, "quick-correct.tsv");
        if (File.Exists(p4)) LoadQuickCorrect(File.ReadAllText(p4), replace: true);
    }
}

/// <summary>Version string of the loaded native engine.</summary>
public static class CoreInfo
{
    /// <summary>
    /// Unlike the strings handled by Take, the version pointer is not freed; a null pointer makes
    /// PtrToStringUTF8 return null, which becomes an empty string.
    /// </summary>
    public static unsafe string Version => Marshal.PtrToStringUTF8((IntPtr)Native.Xhwp.xhwp_version()) ?? "";
}

/// <summary>
/// Owns a font registry (CoreFonts handle),
/// backed by native Xhwp.xhwp_fonts_* C calls.
/// </summary>
public sealed unsafe class CoreFonts : SafeHandle
{
    /// <summary>
    /// A zero pointer from xhwp_fonts_new leaves the instance invalid instead of throwing, unlike
    /// CoreLayout.
    /// </summary>
    public CoreFonts() : base(IntPtr.Zero, ownsHandle: true)
    {
        SetHandle((IntPtr)Native.Xhwp.xhwp_fonts_new());
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    internal XhwpFonts* Ptr => (XhwpFonts*)handle;

    /// <summary>
    /// SafeHandle calls this only for a valid handle, on Dispose or finalization.
    /// </summary>
    protected override bool ReleaseHandle()
    {
        Native.Xhwp.xhwp_fonts_free((XhwpFonts*)handle);
        return true;
    }

    public uint AddFile(string path)
    {
        // The path lives in co-task memory only for the native call and is freed in finally.
        IntPtr pathPtr = Marshal.StringToCoTaskMemUTF8(path);
        try
        {
            return Native.Xhwp.xhwp_fonts_add_file(Ptr, (sbyte*)pathPtr);
        }
        finally
        {
            Marshal.FreeCoTaskMem(pathPtr);
        }
    }

    /// <summary>
    /// An empty span pins as a null pointer, passed with length 0.
    /// </summary>
    public uint AddData(ReadOnlySpan<byte> data)
    {
        fixed (byte* p = data)
        {
            return Native.Xhwp.xhwp_fonts_add_data(Ptr, p, (nuint)data.Length);
        }
    }

    /// <summary>
    /// Static, so scanning needs no registry; the returned JSON is copied and the native string
    /// freed, and a null result gives null.
    /// </summary>
    public static string? ScanFile(string path)
    {
        IntPtr pathPtr = Marshal.StringToCoTaskMemUTF8(path);
        try
        {
            sbyte* json = Native.Xhwp.xhwp_fonts_scan_file((sbyte*)pathPtr);
            if (json == null) return null;
            try
            {
                return Marshal.PtrToStringUTF8((IntPtr)json);
            }
            finally
            {
                Native.Xhwp.xhwp_string_free(json);
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(pathPtr);
        }
    }

    public uint? AddFaceInfo(string path, string faceJson)
    {
        IntPtr pathPtr = Marshal.StringToCoTaskMemUTF8(path);
        IntPtr jsonPtr = Marshal.StringToCoTaskMemUTF8(faceJson);
        try
        {
            uint r = Native.Xhwp.xhwp_fonts_add_face_info(Ptr, (sbyte*)pathPtr, (sbyte*)jsonPtr);
            // The engine returns the face index plus one, with 0 meaning failure: 0 becomes null
            // and 5 becomes face 4.
            return r == 0 ? null : r - 1;
        }
        finally
        {
            Marshal.FreeCoTaskMem(pathPtr);
            Marshal.FreeCoTaskMem(jsonPtr);
        }
    }

    /// <summary>Registers the fonts of a directory through the native engine. Returns count registered.</summary>
    public uint AddHftDir(string dir)
    {
        IntPtr dirPtr = Marshal.StringToCoTaskMemUTF8(dir);
        try
        {
            return Native.Xhwp.xhwp_fonts_add_hft_dir(Ptr, (sbyte*)dirPtr);
        }
        finally
        {
            Marshal.FreeCoTaskMem(dirPtr);
        }
    }

    public void LoadFontMap(ReadOnlySpan<byte> fontMapDat)
    {
        fixed (byte* p = fontMapDat)
        {
            Native.Xhwp.xhwp_fonts_load_fontmap(Ptr, p, (nuint)fontMapDat.Length);
        }
    }

    public void LoadFontInfo(ReadOnlySpan<byte> fontInfoDat)
    {
        fixed (byte* p = fontInfoDat)
        {
            Native.Xhwp.xhwp_fonts_load_fontinfo(Ptr, p, (nuint)fontInfoDat.Length);
        }
    }

    public uint LoadCompatMap(string tsv)
    {
        IntPtr tsvPtr = Marshal.StringToCoTaskMemUTF8(tsv);
        try
        {
            return Native.Xhwp.xhwp_fonts_load_compat_map(Ptr, (sbyte*)tsvPtr);
        }
        finally
        {
            Marshal.FreeCoTaskMem(tsvPtr);
        }
    }

    /// <summary>
    /// The returned span wraps the native pointer without copying; a null pointer gives an empty
    /// span, and the checked cast throws OverflowException for lengths beyond int.MaxValue.
    /// </summary>
    public ReadOnlySpan<byte> FaceData(uint face, out uint ttcIndex)
    {
        uint ttcIdx;
        UIntPtr dataLen;
        byte* data = Native.Xhwp.xhwp_fonts_face_data(Ptr, face, &ttcIdx, &dataLen);
        ttcIndex = ttcIdx;
        return data != null ? new ReadOnlySpan<byte>(data, checked((int)dataLen)) : ReadOnlySpan<byte>.Empty;
    }

    public float[]? OfficeText(uint face, float px)
    {
        // Results go into a fixed 64-float buffer; a count below 4 is treated as no data,
        // otherwise the first n values are copied out.
        float[] buf = new float[64];
        uint n;
        fixed (float* b = buf) n = Native.Xhwp.xhwp_fonts_office_text(Ptr, face, px, b, (uint)buf.Length);
        return n >= 4 ? buf[..(int)n] : null;
    }

    public float[]? GlyphOutline(uint face, ushort gid)
    {
        float[] buf = new float[512];
        uint n;
        fixed (float* b = buf) n = Native.Xhwp.xhwp_fonts_glyph_outline(Ptr, face, gid, b, (uint)buf.Length);
        // When the reported count exceeds the buffer, the call is repeated once with a buffer of
        // exactly that size, so a count of 900 leads to a second call into 900 floats.
        if (n > buf.Length) { buf = new float[n]; fixed (float* b = buf) n = Native.Xhwp.xhwp_fonts_glyph_outline(Ptr, face, gid, b, (uint)buf.Length); }
        // A count of zero, or one still larger than the buffer after the retry, yields null.
        return n != 0 && n <= buf.Length ? buf[..(int)n] : null;
    }
}

/// <summary>Owns a parsed HWP document; parsing is independent of any font/engine instance.</summary>
public sealed unsafe class CoreDocument : SafeHandle
{
    /// <summary>
    /// Private, so instances come only from Open, which checks for a null pointer first.
    /// </summary>
    private CoreDocument(XhwpDoc* d) : base(IntPtr.Zero, ownsHandle: true)
    {
        SetHandle((IntPtr)d);
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    internal XhwpDoc* Ptr => (XhwpDoc*)handle;

    protected override bool ReleaseHandle()
    {
        Native.Xhwp.xhwp_doc_free((XhwpDoc*)handle);
        return true;
    }

    /// <summary>Throws InvalidDataException on failure; otherwise an open document. Caller owns the instance.</summary>
    public static CoreDocument Open(ReadOnlySpan<byte> bytes)
    {
        // errmsg starts null so that a null pointer afterwards means the engine supplied no
        // message.
        sbyte* errmsg = null;
        XhwpDoc* p;
        fixed (byte* d = bytes)
        {
            p = Native.Xhwp.xhwp_doc_open(d, (nuint)bytes.Length, &errmsg);
        }
        if (p == null)
        {
            // The message is copied before it is freed; with no message, or a null conversion, the
            // exception text is "unknown error".
            string msg = errmsg != null ? Marshal.PtrToStringUTF8((IntPtr)errmsg) ?? "unknown error" : "unknown error";
            if (errmsg != null) Native.Xhwp.xhwp_string_free(errmsg);
            throw new System.IO.InvalidDataException(msg);
        }
        return new CoreDocument(p);
    }

    /// <summary>
    /// The whole file is read into memory first; I/O exceptions from File.ReadAllBytes propagate
    /// unchanged.
    /// </summary>
    public static CoreDocument Open(string path) => Open(System.IO.File.ReadAllBytes(path));

    public uint SectionCount => Native.Xhwp.xhwp_doc_section_count(Ptr);
}

/// <summary>Owns a layout tree built from a document + font registry.</summary>
public sealed unsafe class CoreLayout : SafeHandle
{
    private readonly CoreDocument _doc;
    private readonly CoreFonts _fonts;

    public CoreLayout(CoreDocument doc, CoreFonts fonts) : base(IntPtr.Zero, ownsHandle: true)
    {
        _doc = doc;
        _fonts = fonts;
        // Keeping the document and font wrappers in fields keeps them reachable, so the garbage
        // collector does not finalize and free them while this layout is alive.
        SetHandle((IntPtr)Native.Xhwp.xhwp_layout(doc.Ptr, fonts.Ptr));
        if (IsInvalid)
            throw new InvalidOperationException("layout failed");
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    private XhwpLayout* Ptr => (XhwpLayout*)handle;

    /// <summary>The font registry this layout was built with.</summary>
    public CoreFonts Fonts => _fonts;

    protected override bool ReleaseHandle()
    {
        Native.Xhwp.xhwp_layout_free((XhwpLayout*)handle);
        return true;
    }

    public uint PageCount => Native.Xhwp.xhwp_layout_page_count(Ptr);

    public (int w, int h) PageSize(uint page)
    {
        int w, h;
        // A zero return marks a page the layout cannot size and becomes an
        // ArgumentOutOfRangeException.
        if (Native.Xhwp.xhwp_layout_page_size(Ptr, page, &w, &h) == 0)
            throw new ArgumentOutOfRangeException(nameof(page));
        return (w, h);
    }

    public uint FontFace(uint fontIndex) => Native.Xhwp.xhwp_layout_font_face(Ptr, fontIndex);

    public byte[] DisplayListBytes()
    {
        UIntPtr len;
        // The display list is copied into a managed array, then the native buffer is freed with
        // the same length; a null pointer gives an empty array.
        byte* p = Native.Xhwp.xhwp_layout_bytes(Ptr, &len);
        if (p == null) return Array.Empty<byte>();
        try
        {
            return new ReadOnlySpan<byte>(p, (int)len).ToArray();
        }
        finally
        {
            Native.Xhwp.xhwp_bytes_free(p, len);
        }
    }
}
/// <summary>Input-session outcome, parsed from the engine's JSON result.</summary>
public sealed record InputResult(
    bool Ok, bool Changed, InputCtx? Ctx, System.Text.Json.Nodes.JsonNode? Data,
    string? Message, string? MessageId)
{
    public static InputResult? Parse(string? raw)
    {
        // Every shown path returns a non-null record: null input gives an all-false result,
        // although malformed JSON throws from JsonNode.Parse.
        if (raw == null) return new InputResult(false, false, null, null, null, null);
        var o = System.Text.Json.Nodes.JsonNode.Parse(raw) as System.Text.Json.Nodes.JsonObject;
        // JSON that is not an object also maps to the all-false result; the fields ok and changed
        // default to false when absent.
        if (o == null) return new InputResult(false, false, null, null, null, null);
        return new InputResult(
            o["ok"]?.GetValue<bool>() ?? false, o["changed"]?.GetValue<bool>() ?? false,
            InputCtx.FromJson(o["ctx"]), o["data"], o["message"]?.GetValue<string>(), o["message_id"]?.GetValue<string>());
    }
}

/// <summary>Caret geometry on a page.</summary>
public readonly record struct CaretInfo(uint Page, int X, int Top, int Height, int Spacing, int Baseline, int Size, int Offset);
/// <summary>Rectangle on a page.</summary>
public readonly record struct PageRect(uint Page, int X, int Y, int W, int H);
