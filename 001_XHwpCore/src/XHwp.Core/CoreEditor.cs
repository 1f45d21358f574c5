/*
 * Wraps one native editor session behind a SafeHandle and turns each call into managed values. The
 * Open factories pin the input bytes and call the native open function. On failure they copy and
 * free the native UTF-8 error string, then throw. On success they keep the pointer together with
 * the font set. Most other members pin NUL-terminated UTF-8 buffers, call a native function on
 * Ptr, and take ownership of any returned string or byte buffer, freeing it after copying. Parsed
 * JSON results fall back to empty arrays or null. Typing and command calls share the static
 * Recorder and InputClock, and ReleaseHandle detaches the agent loop before freeing the native
 * editor.
 */
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

using System.Linq;

namespace XHwp.Core;

/// <summary>문서 세션.</summary>
public sealed unsafe partial class CoreEditor: SafeHandle
{
    /// <summary>
    /// Native command-state constants re-exposed as uint values of CoreEditor.
    /// </summary>
    public const uint CmdImplemented = Xhwp.XHWP_CMD_IMPLEMENTED, CmdEnabled = Xhwp.XHWP_CMD_ENABLED, CmdChecked = Xhwp.XHWP_CMD_CHECKED, CmdDialog = Xhwp.XHWP_CMD_DIALOG;
    /// <summary>
    /// Cell index that MemoText writes into the extra path step it builds when probing for a memo's
    /// body cell.
    /// </summary>
    public const ushort MemoCell = 65_534;
    /// <summary>
    /// Font set given at open; this reference keeps the managed CoreFonts object reachable for as
    /// long as the session is.
    /// </summary>
    readonly CoreFonts _fonts;
    /// <summary>
    /// Created lazily by AgentLoop, then detached and cleared in ReleaseHandle.
    /// </summary>
    CoreAgent? _agent;

    public (int Width, int Height, uint Orient)? PagePaper(uint page)
    {
        int w, h; uint o;
        // A zero native return means no paper data, which gives null; otherwise the three out
        // values are returned as the tuple.
        return Xhwp.xhwp_editor_page_paper(Ptr, page, &w, &h, &o) == 0 ? null : (w, h, o);
    }

    /// <summary>
    /// Same contract as Open, but it also passes a display page window, a step size and an initial
    /// page count (0 by default) to the native open call.
    /// </summary>
    public static CoreEditor OpenWith(ReadOnlySpan<byte> bytes, CoreFonts fonts,
        uint windowFirst, uint windowLast, uint stepPages, uint firstPages = 0)
    {
        // Starts null so that a failure which sets no message can be told apart; the message then
        // falls back to "unknown error".
        sbyte* e = null;
        XhwpEditor* p;
        // For an empty span the pinned pointer is null and the length passed is 0.
        fixed (byte* b = &bytes.GetPinnableReference())
            p = Xhwp.xhwp_editor_open_with(b, (nuint)bytes.Length, fonts.Ptr,
                windowFirst, windowLast, stepPages, firstPages, &e);
        if (p == null)
        {
            var m = e != null ? Marshal.PtrToStringUTF8((nint)e) ?? "unknown error" : "unknown error";
            // The native error string is freed only after it has been copied into the managed
            // message.
            if (e != null) Xhwp.xhwp_string_free(e);
            throw new InvalidDataException(m);
        }
        return Wrap(p, fonts);
    }

    public void SetDisplayWindow(uint first, uint last) =>
        Xhwp.xhwp_editor_set_display_window(Ptr, first, last);

    public uint CompactDisplay(uint maxPages) => Xhwp.xhwp_editor_compact_display(Ptr, maxPages);

    /// <summary>화면 선호값 패치</summary>
    public bool SetUx(string patchJson)
    {
        // Appending '\0' before encoding gives the same NUL-terminated bytes that the Utf8 helper
        // produces.
        var b = System.Text.Encoding.UTF8.GetBytes(patchJson + '\0');
        fixed (byte* p = b) return Xhwp.xhwp_editor_set_ux_json(Ptr, (sbyte*)p) != 0;
    }

    public string? DisplayMemoryJson()
    {
        var p = Xhwp.xhwp_editor_display_memory_json(Ptr);
        if (p == null) return null;
        // The finally block frees the native string even if decoding throws.
        try { return Marshal.PtrToStringUTF8((nint)p); } finally { Xhwp.xhwp_string_free(p); }
    }

    public void CollabStart(ulong clientId) => Xhwp.xhwp_editor_collab_start(Ptr, clientId);
    public void CollabStop() => Xhwp.xhwp_editor_collab_stop(Ptr);

    /// <summary>
    /// A null native result becomes "[]", so callers never receive null.
    /// </summary>
    public string TakeCollabOps() => CoreConvert.Take(Xhwp.xhwp_editor_take_ops_json(Ptr)) ?? "[]";

    /// <summary>원격 연산 배치를 적용한다. 들어간 연산 수.</summary>
    public int ApplyCollabOps(string ops)
    {
        var b = CoreConvert.Utf8(ops);
        // The native count is returned unchanged.
        fixed (byte* p = b) return Xhwp.xhwp_editor_apply_ops_json(Ptr, (sbyte*)p);
    }

    /// <summary>암호가 걸린 문서를 연다. 암호가 맞지 않으면
    /// <see cref="WrongPasswordException"/>.</summary>
    public static CoreEditor OpenWithPassword(ReadOnlySpan<byte> bytes, string password,
        CoreFonts fonts)
    {
        sbyte* errp = null;
        // The password is held in a byte array rather than only in the string, so its bytes can be
        // zeroed after use.
        var pw = CoreConvert.Utf8(password);
        XhwpEditor* p;
        fixed (byte* b = &bytes.GetPinnableReference()) fixed (byte* pP = pw)
            p = Xhwp.xhwp_editor_open_with_password(
                b, (nuint)bytes.Length, (sbyte*)pP, fonts.Ptr, &errp);
        // The password bytes are wiped right after the native call, before either throwing or
        // returning.
        Array.Clear(pw);
        // Every null result is reported as a wrong password, with the native message when there is
        // one.
        if (p == null) throw new WrongPasswordException(CoreConvert.Take(errp) ?? "암호가 맞지 않습니다.");
        return new CoreEditor(p, fonts);
    }

    /// <summary>저장 암호를 건다(빈 문자열이면 해제).</summary>
    public bool SetFilePassword(string? password)
    {
        // A null or empty password gives a null array, and fixed on a null array yields a null
        // pointer for the native call.
        var b = string.IsNullOrEmpty(password) ? null : CoreConvert.Utf8(password);
        try
        {
            fixed (byte* p = b)
                return Xhwp.xhwp_editor_set_file_password(Ptr, (sbyte*)p) != 0;
        }
        finally
        {
            // Wiping in finally clears the password bytes even when the native call throws.
            if (b != null) Array.Clear(b);
        }
    }

    public bool HasFilePassword => Xhwp.xhwp_editor_has_file_password(Ptr) != 0;

    public string? ModelJson() => CoreConvert.Take(Xhwp.xhwp_editor_model_json(Ptr));
    public bool SectionPatch(uint section, string json)
    {
        var b = Encoding.UTF8.GetBytes(json + '\0');
        fixed (byte* p = b) return Xhwp.xhwp_editor_section_patch_json(Ptr, section, (sbyte*)p) != 0;
    }
    public string? SummaryJson() => CoreConvert.Take(Xhwp.xhwp_editor_summary_json(Ptr));
    public string? FaceNamesJson() => CoreConvert.Take(Xhwp.xhwp_editor_face_names_json(Ptr));

    /// <summary>파일 저장 — 암호가 걸려 있으면 HWPX로만, 매 저장 새 entropy로 저장한다.
    /// 없으면 <see cref="Save"/>.</summary>
    public byte[] SaveFile(uint format)
    {
        // Without a file password, any format goes through the plain Save path.
        if (!HasFilePassword) return Save(format);
        // Once a password is set, only format 0 is accepted.
        if (format != 0) throw new IOException("암호가 걸린 문서는 HWPX 형식으로만 저장할 수 있습니다.");
        // Each call draws 32 new bytes from the cryptographic RNG, so every protected save is made
        // with different entropy.
        var entropy = RandomNumberGenerator.GetBytes(32);
        nuint len;
        sbyte* err = null;
        byte* p;
        fixed (byte* e = entropy)
            p = Xhwp.xhwp_editor_save_with_entropy(Ptr, format, e, (nuint)entropy.Length,
                &len, &err);
        if (p == null) throw new IOException(CoreConvert.Take(err) ?? "저장할 수 없습니다.");
        // The checked cast throws OverflowException if len exceeds int.MaxValue, and the native
        // buffer is freed either way.
        try { return new ReadOnlySpan<byte>(p, checked((int)len)).ToArray(); }
        finally { Xhwp.xhwp_bytes_free(p, len); }
    }

    /// <summary>
    /// Both sessions' native pointers go to the native copy; any nonzero result reads as success.
    /// </summary>
    public bool CopyFilePasswordFrom(CoreEditor src) =>
        Xhwp.xhwp_editor_copy_file_password(Ptr, src.Ptr) != 0;

    /// <summary>
    /// A null pointer or null string gives null; malformed JSON makes JsonNode.Parse throw, and
    /// that exception propagates to the caller.
    /// </summary>
    static JsonNode? ParseTake(sbyte* p) =>
        CoreConvert.Take(p) is { } s ? JsonNode.Parse(s) : null;

    public JsonArray XrefTargets(string kind)
    {
        // The temporary UTF-8 array stays pinned only for the duration of the native call.
        fixed (byte* p = CoreConvert.Utf8(kind))
            return ParseTake(Xhwp.xhwp_editor_xref_targets_json(Ptr, (sbyte*)p)) as JsonArray ?? [];
    }

    public JsonArray BibSources() =>
        ParseTake(Xhwp.xhwp_editor_bib_sources_json(Ptr)) as JsonArray ?? [];

    /// <summary>
    /// When nothing is returned, or the result is not an object, callers get the same shape with
    /// auto false and an empty versions array.
    /// </summary>
    public JsonObject History() =>
        ParseTake(Xhwp.xhwp_editor_history_json(Ptr)) as JsonObject
            ?? new JsonObject { ["auto"] = false, ["versions"] = new JsonArray() };

    public bool HistoryDelete(ulong n) => Xhwp.xhwp_editor_history_delete(Ptr, n) != 0;

    public bool HistorySetDesc(ulong n, string desc)
    {
        fixed (byte* p = CoreConvert.Utf8(desc))
            return Xhwp.xhwp_editor_history_set_desc(Ptr, n, (sbyte*)p) != 0;
    }

    public bool HistorySetAuto(bool on) =>
        Xhwp.xhwp_editor_history_set_auto(Ptr, on ? (byte)1 : (byte)0) != 0;

    public byte[]? HistoryVersion(ulong n)
    {
        nuint len;
        byte* p = Xhwp.xhwp_editor_history_version(Ptr, n, &len);
        if (p == null) return null;
        // A zero-length result also becomes null, but the native buffer is still freed.
        try { return len != 0 ? new ReadOnlySpan<byte>(p, checked((int)len)).ToArray() : null; }
        finally { Xhwp.xhwp_bytes_free(p, len); }
    }

    public bool PrivacyHasPassword => Xhwp.xhwp_editor_privacy_has_password(Ptr) != 0;

    /// <summary>범위의 문자열을 대체한다. 성공하면 대체된 끝 지점.</summary>
    public XhwpPos? Replace(XhwpPos a, XhwpPos b, string text)
    {
        XhwpPos end;
        var bytes = CoreConvert.Utf8(text);
        fixed (byte* p = bytes)
            return Xhwp.xhwp_editor_replace(Ptr, &a, &b, (sbyte*)p, &end) != 0 ? end : null;
    }

    public JsonArray SpellIssues(CoreSpell s) =>
        ParseTake(Xhwp.xhwp_editor_spell_issues_json(Ptr, s.Ptr)) as JsonArray ?? [];

    public JsonArray SpellMarks(CoreSpell s, int page) =>
        ParseTake(Xhwp.xhwp_editor_spell_marks_json(Ptr, s.Ptr, page, null)) as JsonArray ?? [];

    /// <summary>단조 입력 시계(ms).</summary>
    public static long InputClock => Environment.TickCount64 - ClockBase;
    /// <summary>
    /// Captured once during type initialization, and shared by every editor instance.
    /// </summary>
    static readonly long ClockBase = Environment.TickCount64;
    /// <summary>
    /// Copies the native UTF-8 string and always frees it, even if decoding throws; a null pointer
    /// gives null.
    /// </summary>
    static string? Take(sbyte* s)
    {
        if (s == null) return null;
        try { return Marshal.PtrToStringUTF8((nint)s); } finally { Xhwp.xhwp_string_free(s); }
    }
    static byte[] Utf8(string s)
    {
        // The array is one byte longer than the encoded text, and that last byte stays zero as the
        // terminator. For example, "가" encodes to 3 bytes, giving a 4-byte array; an empty string
        // gives the single byte 0.
        var b = new byte[Encoding.UTF8.GetByteCount(s) + 1];
        Encoding.UTF8.GetBytes(s.AsSpan(), b); return b;
    }

    /// <summary>조작 기록 공급자.</summary>
    public static Action<JsonObject>? Recorder { get; set; }
    static void Record(JsonObject step)
    {
        // Exceptions thrown by the recorder are swallowed, so a failing recorder never aborts
        // typing or deleting.
        try { Recorder?.Invoke(step); }
        catch { /* 기록기는 명령 경로를 막지 않는다 */ }
    }

    public InputResult Type(InputCtx ctx, string text) =>
        RecordType(text) ?? Call((c, t) => Take(Xhwp.xhwp_editor_type(Ptr, (sbyte*)c, (sbyte*)t, InputClock)), ctx, text);

    public InputResult TypeDelete(InputCtx ctx, bool forward)
    {
        // The step is recorded before the native call runs, so it is logged even if the call
        // fails.
        if (Recorder != null) Record(new JsonObject { ["t"] = "del", ["fwd"] = forward });
        // No text buffer is needed here; passing null to Call pins a null pointer.
        return Call((c, _) => Take(Xhwp.xhwp_editor_type_delete(Ptr, (sbyte*)c, forward ? (byte)1 : (byte)0, InputClock)), ctx, null);
    }

    unsafe delegate string? InputCall(byte* ctx, byte* text);

    /// <summary>입력 문맥과 글자를 NUL 종료 UTF-8로 고정해 네이티브 입력 호출을 돌리고 그 결과를 읽는다.</summary>
    InputResult Call(InputCall call, InputCtx ctx, string? text)
    {
        var t = text == null ? null : Utf8(text);
        fixed (byte* c = Utf8(ctx.Json()))
        fixed (byte* p = t)
            return InputResult.Parse(call(c, p))!;
    }

    /// <summary>명령을 실행한다. 결과 JSON이 없으면 실패로 읽는다.</summary>
    public InputResult Command(string id, InputCtx ctx, string? paramsJson = null)
    {
        // The command context struct is built on the stack before any buffers are pinned.
        var x = CmdCtx(ctx);
        sbyte* result = null;
        var pj = paramsJson == null ? null : Utf8(paramsJson);
        fixed (byte* i = Utf8(id))
        fixed (byte* p = pj)
            Xhwp.xhwp_cmd_execute_json(Ptr, (sbyte*)i, &x, (sbyte*)p, &result);
        return InputResult.Parse(Take(result))!;
    }

    InputResult? RecordType(string text)
    {
        if (Recorder != null) Record(new JsonObject { ["t"] = "type", ["text"] = text });
        return null;
    }
    public InputResult CommitCompositionTyped(InputCtx ctx, string text) =>
        RecordType(text) ?? Call((c, t) => Take(Xhwp.xhwp_editor_commit_composition_typed(Ptr, (sbyte*)c, (sbyte*)t, InputClock)), ctx, text);
    public bool SetComposition(XhwpPos at, string text)
    {
        var b = Utf8(text);
        fixed (byte* p = b) return Xhwp.xhwp_editor_set_composition(Ptr, &at, (sbyte*)p) != 0;
    }
    public bool CancelComposition() => Xhwp.xhwp_editor_cancel_composition(Ptr) != 0;
    public void EndTypingRun() => Xhwp.xhwp_editor_end_typing_run(Ptr);

    /// <summary>
    /// The native unsigned depth is cast to int.
    /// </summary>
    public int UndoDepth => (int)Xhwp.xhwp_editor_undo_depth(Ptr);
    public XhwpPos? Undo()
    {
        XhwpPos p;
        return Xhwp.xhwp_editor_undo(Ptr, &p) != 0 ? p : null;
    }
    public XhwpPos? Redo()
    {
        XhwpPos p;
        return Xhwp.xhwp_editor_redo(Ptr, &p) != 0 ? p : null;
    }

    public XhwpCaret? HitCaret(uint page, int x, int y)
    {
        XhwpCaret c;
        return Xhwp.xhwp_editor_hit_caret(Ptr, page, x, y, &c) != 0 ? c : null;
    }

    public XhwpCaret? Move(XhwpCaret c, Move how) =>
        Xhwp.xhwp_editor_move(Ptr, &c, (uint)how) != 0 ? c : null;

    /// <summary>캐럿/선택 경계의 페이지 좌표.</summary>
    public PageRect? CaretRect(XhwpCaret c)
    {
        XhwpRect r;
        // The native rectangle is copied field by field into a managed PageRect.
        return Xhwp.xhwp_editor_caret_rect(Ptr, &c, &r) != 0 ? new PageRect(r.page, r.x, r.y, r.w, r.h) : null;
    }

    public CaretInfo? GetCaretInfo(XhwpCaret c)
    {
        XhwpCaretInfo i;
        return Xhwp.xhwp_editor_caret_info(Ptr, &c, &i) != 0
            ? new CaretInfo(i.page, i.x, i.top, i.height, i.spacing, i.baseline, i.size, i.offset) : null;
    }

    public int ChangeCount
    {
        get
        {
            // Each read fetches and parses the whole change list, so it costs as much as calling
            // Changes().
            var s = Take(Xhwp.xhwp_editor_changes_json(Ptr));
            return (s == null ? null : JsonNode.Parse(s) as JsonArray)?.Count ?? 0;
        }
    }

    /// <summary>변경 추적 목록.</summary>
    public JsonArray Changes()
    {
        var s = Take(Xhwp.xhwp_editor_changes_json(Ptr));
        return (s == null ? null : JsonNode.Parse(s) as JsonArray) ?? [];
    }

    public List<PageRect> Selection(XhwpPos a, XhwpPos b)
    {
        // The first attempt uses 256 slots; the native call returns the total count even when the
        // buffer is too small.
        var buf = new XhwpRect[256];
        nuint n;
        fixed (XhwpRect* p = buf) n = Xhwp.xhwp_editor_selection(Ptr, &a, &b, p, (nuint)buf.Length);
        // When more rectangles exist, there is exactly one retry with a buffer of the reported
        // size. For example, a count of 300 allocates 300 slots and calls again.
        if ((int)n > buf.Length)
        {
            buf = new XhwpRect[(int)n];
            fixed (XhwpRect* p = buf) n = Xhwp.xhwp_editor_selection(Ptr, &a, &b, p, (nuint)buf.Length);
        }
        var result = new List<PageRect>((int)n);
        // The loop is bounded by both the count and the buffer length, so a count that grew
        // between the two calls only yields as many rectangles as the buffer holds.
        for (int i = 0; i < (int)n && i < buf.Length; i++)
            result.Add(new(buf[i].page, buf[i].x, buf[i].y, buf[i].w, buf[i].h));
        return result;
    }

    /// <summary>클릭 카운트로 낱말·줄 선택 범위.</summary>
    public (XhwpPos Anchor, XhwpPos Caret)? ClickRange(XhwpPos p, int clicks, bool margin, bool upstream)
    {
        // Negative click counts are clamped to 0 before the uint conversion. A null native result
        // parses the literal "null" to null, which makes the method return null.
        if (JsonNode.Parse(Take(Xhwp.xhwp_editor_click_range_json(
                Ptr, &p, (uint)Math.Max(0, clicks), margin ? (byte)1 : (byte)0, upstream ? (byte)1 : (byte)0)) ?? "null") is not JsonObject o)
            return null;
        // Both anchor and caret must parse; otherwise the result is null.
        return Pos.FromJson(o["anchor"]) is { } a && Pos.FromJson(o["caret"]) is { } c ? (a, c) : null;
    }

    public bool SetHanjaReading(string json)
    {
        var b = Utf8(json);
        fixed (byte* p = b) return Xhwp.xhwp_editor_set_hanja_reading(Ptr, (sbyte*)p) != 0;
    }

    public string? HanjaReadingJson() => Take(Xhwp.xhwp_editor_hanja_reading_json(Ptr));

    /// <summary>지정 범위의 서식 있는 본문 JSON을 추출한다.</summary>
    public string? CopyFragment(XhwpPos a, XhwpPos b) => Take(Xhwp.xhwp_editor_copy_json(Ptr, &a, &b));

    /// <summary>지점의 담김 종류. 알 수 없으면 "body".</summary>
    public string ContainerKind(XhwpPos p) => Take(Xhwp.xhwp_editor_container_kind(Ptr, &p)) ?? "body";

    public (string? Text, string? Html, string? Rtf, string? Fragment) CopyFormats(XhwpPos a, XhwpPos b)
    {
        // Two separate native calls are made; the fragment is returned even when the formats JSON
        // is missing or not an object.
        var fs = Take(Xhwp.xhwp_editor_copy_formats_json(Ptr, &a, &b));
        var frag = Take(Xhwp.xhwp_editor_copy_json(Ptr, &a, &b));
        if (fs == null || JsonNode.Parse(fs) is not JsonObject o) return (null, null, null, frag);
        return (o["text"]?.GetValue<string>(), o["html"]?.GetValue<string>(),
            o["rtf"]?.GetValue<string>(), frag);
    }

    /// <summary>교환 본문을 지점에 붙여 넣고 끝 지점을 돌린다.</summary>
    public XhwpPos? PasteFragment(XhwpPos at, string json)
    {
        XhwpPos end;
        var b = Utf8(json);
        fixed (byte* p = b)
            return Xhwp.xhwp_editor_paste_json(Ptr, &at, (sbyte*)p, &end) != 0 ? end : null;
    }

    /// <summary>HTML을 지점에 붙여 넣는다.</summary>
    public XhwpPos? PasteHtml(XhwpPos at, string html)
    {
        XhwpPos end;
        var b = Utf8(html);
        fixed (byte* p = b)
            return Xhwp.xhwp_editor_paste_html(Ptr, &at, (sbyte*)p, &end) != 0 ? end : null;
    }

    /// <summary>RTF를 지점에 붙여 넣는다.</summary>
    public XhwpPos? PasteRtf(XhwpPos at, string rtf)
    {
        XhwpPos end;
        var b = Utf8(rtf);
        fixed (byte* p = b)
            return Xhwp.xhwp_editor_paste_rtf(Ptr, &at, (sbyte*)p, &end) != 0 ? end : null;
    }

    public JsonObject? Status(InputCtx ctx)
    {
        // The input context is serialized to JSON and passed as NUL-terminated UTF-8.
        fixed (byte* p = Utf8(ctx.Json()))
            return Take(Xhwp.xhwp_editor_status_json(Ptr, (sbyte*)p)) is { } s
                && JsonNode.Parse(s) is JsonObject o ? o : null;
    }

    /// <summary>쪽의 그림/OLE/도형 경계.</summary>
    public List<ObjectBox> Objects(uint page)
    {
        var xs = new List<ObjectBox>();
        // A null result or a non-array result gives an empty list.
        if (Take(Xhwp.xhwp_editor_objects_json(Ptr, page)) is not { } s || JsonNode.Parse(s) is not JsonArray a) return xs;
        foreach (var n in a)
        {
            // Entries that are not objects, or that lack a parsable para position, are skipped.
            if (n is not JsonObject o || Pos.FromJson(o["para"]) is not { } para) continue;
            // Reads a number as long and narrows it to int; a missing key gives 0.
            int I(string k) => (int)(o[k]?.GetValue<long>() ?? 0);
            // ctrl is narrowed to ushort and kind defaults to "". inline is true only when it is
            // explicitly true, rotation is 0 unless the value is numeric, and form is null when
            // missing or empty.
            xs.Add(new(para, (ushort)I("ctrl"), o["kind"]?.GetValue<string>() ?? "",
                       I("x"), I("y"), I("w"), I("h"), o["inline"]?.GetValue<bool>() == true,
                       o["rotation"] is JsonValue rn && rn.TryGetValue(out double rv) ? rv : 0,
                       o["form"] is JsonValue fn && fn.TryGetValue(out string? fv) && fv.Length > 0 ? fv : null));
        }
        return xs;
    }

    /// <summary>페이지 좌표에 든 개체.</summary>
    public (XhwpPos Para, ushort Ctrl)? ObjectAt(uint page, int x, int y)
    {
        XhwpPos p; ushort c;
        // The position and control index are only meaningful when the native call reports a hit.
        return Xhwp.xhwp_editor_object_at(Ptr, page, x, y, &p, &c) != 0 ? (p, c) : null;
    }

    public XhwpPos? DeleteControl(XhwpPos para, ushort ctrl)
    {
        XhwpPos end;
        return Xhwp.xhwp_editor_delete_control(Ptr, &para, ctrl, &end) != 0 ? end : null;
    }

    /// <summary>캐럿·선택에서 명령 문맥을 만든다.</summary>
    static XhwpCmdCtx CmdCtx(InputCtx c)
    {
        // A missing GoalX is sent as Pos.NoGoal.
        var x = new XhwpCmdCtx { anchor = c.Anchor, caret = c.Caret,
            upstream = c.Upstream ? (byte)1 : (byte)0, goal_x = c.GoalX ?? Pos.NoGoal };
        // The cell block is filled only when Cells is an object with a parsable table position;
        // otherwise has_cells stays at its default of 0.
        if (c.Cells is JsonObject t && Pos.FromJson(t["table"]) is { } tp)
        {
            x.has_cells = 1; x.cell_table = tp;
            // Each field read through Pos.Num is narrowed to ushort.
            ushort U(string k) => (ushort)Pos.Num(t[k]);
            x.cell_ctrl = U("ctrl"); x.r0 = U("r0"); x.c0 = U("c0"); x.r1 = U("r1"); x.c1 = U("c1");
            x.anchor_row = U("anchor_row"); x.anchor_col = U("anchor_col");
        }
        // The object target is set only when Object carries a parsable para position.
        if (c.Object is JsonObject o && Pos.FromJson(o["para"]) is { } op)
        {
            x.has_object = 1; x.object_para = op; x.object_ctrl = (ushort)Pos.Num(o["ctrl"]);
        }
        return x;
    }

    /// <summary>명령의 인자 계약.</summary>
    public static JsonObject? Schema(string action)
    {
        fixed (byte* p = Utf8(action))
            return Take(Xhwp.xhwp_cmd_schema_json((sbyte*)p)) is { } s && JsonNode.Parse(s) is JsonObject o ? o : null;
    }

    public List<PageRect> CellRects(XhwpPos table, ushort ctrl,
        ushort r0, ushort c0, ushort r1, ushort c1)
    {
        // There is a single fixed 512-slot buffer and no retry, so at most 512 rectangles come
        // back whatever count native reports.
        var buf = new XhwpRect[512];
        nuint n;
        fixed (XhwpRect* p = buf)
            n = Xhwp.xhwp_editor_cell_rects(Ptr, &table, ctrl, r0, c0, r1, c1, p, (nuint)buf.Length);
        var result = new List<PageRect>();
        // Iteration stops at the smaller of the reported count and the buffer length.
        for (int i = 0; i < (int)Math.Min(n, (nuint)buf.Length); i++)
            result.Add(new(buf[i].page, buf[i].x, buf[i].y, buf[i].w, buf[i].h));
        return result;
    }

    public JsonObject? Ux() => Take(Xhwp.xhwp_editor_ux_json(Ptr))
        is { } s && JsonNode.Parse(s) is JsonObject o ? o : null;

    public (XhwpPos Anchor, XhwpPos Caret)? NodeRange(ulong id)
    {
        XhwpPos a, b;
        // Both positions are only used when native reports the node exists.
        return Xhwp.xhwp_editor_node_range(Ptr, id, &a, &b) != 0 ? (a, b) : null;
    }

    public JsonObject? Distribution() => Take(Xhwp.xhwp_editor_distribution_json(Ptr))
        is { } s && JsonNode.Parse(s) is JsonObject o ? o : null;

    public bool ReadOnly
    { get => Xhwp.xhwp_editor_is_read_only(Ptr) != 0; set => Xhwp.xhwp_editor_set_read_only(Ptr, value ? (byte)1 : (byte)0); }

    /// <summary>
    /// The section and index default to 0 when omitted.
    /// </summary>
    public void SetEditTarget(uint target, uint sec = 0, uint index = 0) =>
        Xhwp.xhwp_editor_set_edit_target(Ptr, target, sec, index);
    public void SetViewFlags(uint flags) => Xhwp.xhwp_editor_set_view_flags(Ptr, flags);
    public void SetPrintSkip(uint mask) => Xhwp.xhwp_editor_set_print_skip(Ptr, mask);
    public void SetMemoView(bool on) => Xhwp.xhwp_editor_set_memo_view(Ptr, on ? (byte)1 : (byte)0);
    public void SetMemoHeader(int heightHu) => Xhwp.xhwp_editor_set_memo_header(Ptr, heightHu);

    public JsonArray MemoBoxes() =>
        JsonNode.Parse(Take(Xhwp.xhwp_editor_memo_boxes_json(Ptr)) ?? "[]") as JsonArray ?? [];

    public bool DeleteMemo(ulong id) => Xhwp.xhwp_editor_memo_delete(Ptr, id) != 0;

    public uint MemoCount => Xhwp.xhwp_editor_memo_count(Ptr);

    /// <summary>메모 목록. 범위가 없는 메모에는 노드 범위에서 a/b 지점을 채운다.</summary>
    public JsonArray Memos()
    {
        var s = Take(Xhwp.xhwp_editor_memos_json(Ptr));
        if (s == null || JsonNode.Parse(s) is not JsonArray memos) return [];
        foreach (var m in memos.OfType<JsonObject>())
        {
            // Memos that already carry an "a" position are left unchanged.
            if (m["a"] != null) continue;
            var id = Pos.Num(m["id"]);
            // Entries with an id of 0 or less, or with no node range, get no positions.
            if (id <= 0 || NodeRange((ulong)id) is not { } range) continue;
            var a = range.Caret;
            // Both points start at the range's caret, and b is then moved forward.
            var b = range.Caret;
            var text = ParagraphText(a);
            // The bound check is needed because IndexOf throws when the start index is beyond the
            // text length.
            if (text != null && a.off <= text.Length)
            {
                var at = text.IndexOf('\uFFFC', (int)a.off);
                if (at >= 0) b.off = (uint)at;
            }
            // The positions are written into the same JsonObject, so the returned array carries
            // them.
            m["a"] = Pos.ToJson(in a, true);
            m["b"] = Pos.ToJson(in b, true);
        }
        return memos;
    }

    /// <summary>메모 본문 칸을 찾는다 — 용지 폭 오른쪽에 놓인 첫 칸.</summary>
    public (PageRect Rect, XhwpPos At)? MemoText(JsonNode? memo, int paperW)
    {
        // A missing "a", or a depth of 8 or more, returns null before path[depth] is written.
        if (Pos.FromJson(memo?["a"]) is not { } a || a.depth >= 8) return null;
        // Tries control indices 0 to 63 in order, and the first match wins.
        for (ushort ctrl = 0; ctrl < 64; ctrl++)
        {
            // XhwpPos is a struct, so p is a fresh copy on each iteration and a itself never
            // changes.
            var p = a;
            // Adds one path level that enters cell MemoCell of the candidate control, then starts
            // at paragraph 0, offset 0.
            p.path[(int)a.depth] = new XhwpCellStep { para = a.para, ctrl = ctrl, cell = MemoCell };
            p.depth = a.depth + 1;
            p.para = 0;
            p.off = 0;
            // A candidate counts only if its caret rectangle begins to the right of paperW. For
            // example, with paperW 1000, a rect at X 1200 is returned, and one at X 800 is
            // skipped.
            if (CaretRect(new XhwpCaret { pos = p, goal_x = Pos.NoGoal }) is { } r && r.X > paperW)
                return (r, p);
        }
        return null;
    }

    public void BeginGroup(string label)
    {
        fixed (byte* p = Utf8(label)) Xhwp.xhwp_editor_begin_group(Ptr, (sbyte*)p);
    }
    public void EndGroup() => Xhwp.xhwp_editor_end_group(Ptr);

    public CellHit? CellAt(uint page, int x, int y)
    {
        XhwpCell c;
        // A zero native result means no cell at that point; otherwise the native cell fields,
        // including its rectangle, are copied.
        if (Xhwp.xhwp_editor_cell_at(Ptr, page, x, y, &c) == 0) return null;
        return new CellHit(c.table, c.ctrl, c.cell, c.row, c.col, c.row_span, c.col_span,
            new(c.rect.page, c.rect.x, c.rect.y, c.rect.w, c.rect.h));
    }

    public bool ObjectGeometry(XhwpPos para, ushort ctrl, uint mask, int horz, int vert, int w, int h) =>
        Xhwp.xhwp_editor_object_geometry(Ptr, &para, ctrl, mask, horz, vert, w, h) != 0;

    public JsonArray Bookmarks()
    {
        var s = Take(Xhwp.xhwp_editor_bookmarks_json(Ptr));
        return (s == null ? null : JsonNode.Parse(s) as JsonArray) ?? [];
    }

    public bool AgentPolicy(string json)
    {
        // The policy JSON is passed to native as NUL-terminated UTF-8, and a nonzero result means
        // it was accepted.
        fixed (byte* p = Utf8(json)) return Xhwp.xhwp_agent_configure(Ptr, (sbyte*)p) != 0;
    }

    public static CoreEditor Blank(CoreFonts fonts)
    {
        nuint len;
        var p = Xhwp.xhwp_blank_hwpx(&len);
        // The built-in blank document bytes go through Open, so a failure raises the same
        // InvalidDataException; the checked cast guards the length.
        return Open(new ReadOnlySpan<byte>(p, checked((int)len)), fonts);
    }

    public string? PrintSetupJson()
    {
        var s = Take(Xhwp.xhwp_editor_print_setup_json(Ptr));
        // Both a null result and the literal string "null" become null.
        return s == null || s == "null" ? null : s;
    }

    public byte[] Save(uint format)
    {
        nuint len;
        sbyte* err = null;
        byte* p = Xhwp.xhwp_editor_save(Ptr, format, &len, &err);
        if (p == null)
        {
            // The default message covers both a missing error string and one that decodes to null.
            var msg = err != null ? Marshal.PtrToStringUTF8((nint)err) ?? "저장할 수 없습니다" : "저장할 수 없습니다";
            if (err != null) Xhwp.xhwp_string_free(err);
            throw new IOException(msg);
        }
        // The bytes are copied into a managed array before the native buffer is freed in finally.
        try { return new ReadOnlySpan<byte>(p, checked((int)len)).ToArray(); }
        finally { Xhwp.xhwp_bytes_free(p, len); }
    }

    /// <summary>
    /// Invalid value 0 with ownsHandle true means the SafeHandle calls ReleaseHandle for any
    /// non-zero pointer when it is disposed or finalized.
    /// </summary>
    CoreEditor(XhwpEditor* e, CoreFonts fonts) : base(0, true) { _fonts = fonts; SetHandle((nint)e); }

    /// <summary>
    /// A zero handle is invalid, so ReleaseHandle never runs for a null editor.
    /// </summary>
    public override bool IsInvalid => handle == 0;
    internal XhwpEditor* Ptr => (XhwpEditor*)handle;
    public CoreFonts Fonts => _fonts;
    /// <summary>명령어형 조작 루프. 세션이 닫히면 루프도 끊긴다.</summary>
    public CoreAgent AgentLoop => _agent ??= new CoreAgent(this);

    protected override bool ReleaseHandle()
    {
        // The agent is detached while the pointer it receives still refers to a live editor; the
        // free happens only afterwards.
        _agent?.Detach(Ptr);
        _agent = null;
        Xhwp.xhwp_editor_free((XhwpEditor*)handle);
        return true;
    }

    // ---- factories ---------------------------------------------------------
    public static CoreEditor Open(ReadOnlySpan<byte> bytes, CoreFonts fonts)
    {
        sbyte* err = null;
        XhwpEditor* p;
        fixed (byte* b = &bytes.GetPinnableReference())
            p = Xhwp.xhwp_editor_open(b, (nuint)bytes.Length, fonts.Ptr, &err);
        if (p == null)
        {
            var msg = err != null ? Marshal.PtrToStringUTF8((nint)err) ?? "unknown error" : "unknown error";
            if (err != null) Xhwp.xhwp_string_free(err);
            throw new InvalidDataException(msg);
        }
        // Same result as Wrap, which is the path OpenWith takes.
        return new CoreEditor(p, fonts);
    }
    public static CoreEditor Open(string path, CoreFonts fonts) =>
        Open(File.ReadAllBytes(path), fonts);
    internal static CoreEditor Wrap(XhwpEditor* e, CoreFonts fonts) => new(e, fonts);

    public uint PageCount => Xhwp.xhwp_editor_page_count(Ptr);

    public void SetReflow(int width, int minFont, int margin) =>
        Xhwp.xhwp_editor_set_reflow(Ptr, width, minFont, margin);
    public ulong Generation => Xhwp.xhwp_editor_generation(Ptr);
    public uint[] ChangedPages()
    {
        // Starts with 64 slots; the native call returns the full count even when the buffer is too
        // small.
        var buf = new uint[64];
        while (true)
        {
            nuint n; fixed (uint* p = buf) n = Xhwp.xhwp_editor_changed_pages(Ptr, p, (nuint)buf.Length);
            // A range slice copies into a new array of exactly n elements. For example, with 70
            // changed pages, the first call returns 70, the buffer grows to 70, and the second
            // call fits.
            if ((int)n <= buf.Length) return buf[..(int)n];
            buf = new uint[(int)n];
        }
    }
    public byte[] PageDisplayBytes(uint page)
    {
        nuint len; byte* p = Xhwp.xhwp_editor_page_display(Ptr, page, &len);
        // A null native result gives an empty array rather than null.
        if (p == null) return [];
        try { return new ReadOnlySpan<byte>(p, checked((int)len)).ToArray(); }
        finally { Xhwp.xhwp_bytes_free(p, len); }
    }
    public void SetLayoutBudget(uint pages) =>
        Xhwp.xhwp_editor_set_layout_budget(Ptr, pages);
    public bool ContinueLayout(uint pages) =>
        Xhwp.xhwp_editor_continue_layout(Ptr, pages) != 0;
    public long StaleFrom => Xhwp.xhwp_editor_stale_from(Ptr);

    public byte[] DisplayListBytes()
    {
        // Same ownership pattern as PageDisplayBytes: the result is copied, then freed, and null
        // becomes empty.
        nuint len; byte* p = Xhwp.xhwp_editor_display(Ptr, &len);
        if (p == null) return [];
        try { return new ReadOnlySpan<byte>(p, checked((int)len)).ToArray(); }
        finally { Xhwp.xhwp_bytes_free(p, len); }
    }

    public readonly record struct ObjectBox(XhwpPos Para, ushort Ctrl, string Kind, int X, int Y, int W, int H,
        bool Inline, double Rotation = 0, string? Form = null);

    public readonly record struct CellHit(XhwpPos Table, ushort Ctrl, ushort Cell, ushort Row, ushort Col,
        ushort RowSpan, ushort ColSpan, PageRect Rect);

    public readonly record struct Box(int X, int Y, int W, int H);

    public readonly record struct PageInfo(
        uint Section, uint Number,
        int Width, int Height,
        Box Body, Box Header, Box Footer,
        uint ColumnCount,
        bool Vertical);

    public PageInfo? GetPageInfo(uint page)
    {
        XhwpPageInfo info;
        if (Xhwp.xhwp_editor_page_info(Ptr, page, &info) == 0) return null;
        // Each native four-int array for body, header and footer maps in order to X, Y, W and H.
        return new PageInfo(
            info.section,
            info.number,
            info.width,
            info.height,
            new Box(info.body[0], info.body[1], info.body[2], info.body[3]),
            new Box(info.header[0], info.header[1], info.header[2], info.header[3]),
            new Box(info.footer[0], info.footer[1], info.footer[2], info.footer[3]),
            info.column_count,
            info.vertical != 0);
    }

    /// <summary>BIN_DATA 바이트. 없으면 null.</summary>
    public byte[]? BinData(ushort id)
    {
        nuint l; var p = Xhwp.xhwp_editor_bin_data(Ptr, id, &l);
        // A null native result gives null; otherwise len bytes are copied into a new array.
        return p != null ? new ReadOnlySpan<byte>(p, checked((int)l)).ToArray() : null;
    }

    /// <summary>
    /// A missing list parses "[]" and becomes an empty array.
    /// </summary>
    public JsonArray BinList() => JsonNode.Parse(Take(Xhwp.xhwp_editor_bin_list_json(Ptr)) ?? "[]") as JsonArray ?? [];

    /// <summary>그림 공급자 — BIN_DATA 임베드 우선, 없으면 링크 그림의 원본 파일. 문서 경로는 호출자가 들고 있다.</summary>
    public Func<ushort, byte[]?> PictureBytes(Func<string?> docPath)
    {
        // docPath is called on each request, so the provider always resolves links against the
        // caller's current document path.
        return id =>
        {
            var embedded = BinData(id);
            // An empty embedded array counts as missing and falls through to the linked file.
            if (embedded is { Length: > 0 }) return embedded;
            var path = LinkPath(id, docPath());
            if (path != null && File.Exists(path))
                try { return File.ReadAllBytes(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return null;
        };
    }

    public string? LinkPath(ushort id, string? docPath)
    {
        // The first list entry whose id matches is used.
        var m = BinList().OfType<JsonObject>().FirstOrDefault(o => (int?)o["id"] == id);
        // Only entries with kind 0 can resolve to a link path.
        if (m == null || (int?)m["kind"] != 0) return null;
        // A non-empty absolute path takes precedence over the relative one.
        if (m["link_abs"]?.GetValue<string>() is { Length: > 0 } abs) return abs;
        if (m["link_rel"]?.GetValue<string>() is { Length: > 0 } rel)
            return docPath is { } d && Path.GetDirectoryName(d) is { } dir
                ? Path.GetFullPath(Path.Combine(dir, rel)) : rel;
        return null;
    }
    public JsonObject? F9() => Take(Xhwp.xhwp_editor_f9_json(Ptr))
        is { } s ? JsonNode.Parse(s) as JsonObject : null;
    public JsonArray HanjaTargets(InputCtx ctx)
    {
        fixed (byte* p = Utf8(ctx.Json()))
            return Take(Xhwp.xhwp_hanja_targets_json(Ptr, (sbyte*)p)) is { } s
                ? (JsonNode.Parse(s) as JsonArray ?? []) : [];
    }
    public bool SetTrackDisplay(string json)
    {
        var b = Encoding.UTF8.GetBytes(json + '\0');
        fixed (byte* p = b) return Xhwp.xhwp_editor_set_track_display(Ptr, (sbyte*)p) != 0;
    }
    public string? TrackDisplayJson() => CoreConvert.Take(Xhwp.xhwp_editor_track_display_json(Ptr));
    public byte[] WordFieldPreview()
    {
        nuint n = 0; sbyte* err = null; var p = Xhwp.xhwp_editor_word_field_preview(Ptr, &n, &err);
        // The error string is taken, and so freed, before the null check, which releases it on
        // success too.
        var msg = CoreConvert.Take(err);
        if (p == null) throw new InvalidDataException(msg ?? "필드 코드를 읽지 못했습니다.");
        try { return new ReadOnlySpan<byte>(p, checked((int)n)).ToArray(); }
        finally { Xhwp.xhwp_bytes_free(p, n); }
    }
}

/// <summary>캐럿 이동 단위. 값은 <c>Xhwp.XHWP_MOVE_*</c>와 같다.</summary>
public enum Move : uint
{
    /// <summary>
    /// The enum's underlying type is uint, so Move passes each value straight to xhwp_editor_move.
    /// </summary>
    Left = Xhwp.XHWP_MOVE_LEFT,
    Right = Xhwp.XHWP_MOVE_RIGHT,
    WordLeft = Xhwp.XHWP_MOVE_WORD_LEFT,
    WordRight = Xhwp.XHWP_MOVE_WORD_RIGHT,
    Up = Xhwp.XHWP_MOVE_UP,
    Down = Xhwp.XHWP_MOVE_DOWN,
    LineStart = Xhwp.XHWP_MOVE_LINE_START,
    LineEnd = Xhwp.XHWP_MOVE_LINE_END,
    ParaStart = Xhwp.XHWP_MOVE_PARA_START,
    ParaEnd = Xhwp.XHWP_MOVE_PARA_END,
    PageUp = Xhwp.XHWP_MOVE_PAGE_UP,
    PageDown = Xhwp.XHWP_MOVE_PAGE_DOWN,
    DocStart = Xhwp.XHWP_MOVE_DOC_START,
    DocEnd = Xhwp.XHWP_MOVE_DOC_END,
}
