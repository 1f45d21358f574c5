using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace XHwp.Core;

/// <summary>
/// 공동 편집 (Collab) — 공동 편집 모듈(<c>xhwp_collab</c>)을 싣고 공용 도우미를 둔다.
/// </summary>
public static class CoreCollab
{
    // ---- 어댑터 적재 ----
    //  1) 실행 폴더
    //  2) 시스템 32

    static int _state; // 0=미시도, 1=사용, 2=실패
    /// <summary>
    /// Set only when both `xd_session_new` and `xd_session_state_json` are exported. Only
    /// `DeckAvailable` reads it, so a module without deck support still loads for document
    /// collaboration.
    /// </summary>
    static bool _deck;

    /// <summary>
    /// Runs at most one real attempt. Once `_state` leaves 0, whether it succeeded or failed, later
    /// calls return at once, so a failed load is not retried for the life of the process. The
    /// library handle is not kept; this only decides whether the module and its required exports
    /// exist.
    /// </summary>
    static void Probe()
    {
        if (_state != 0) return;
        try
        {
            // The flags limit the search to the assembly's own folder and System32, matching the
            // two locations listed above.
            const DllImportSearchPath where = DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.System32;
            if (!NativeLibrary.TryLoad("xhwp_collab", typeof(CoreCollab).Assembly, where, out var lib))
            {
                // Recording the reason in `LoadError` lets `Create` methods hand a readable
                // message back instead of throwing.
                LoadError = "공동 편집 모듈이 이 판에 들어 있지 않습니다";
                _state = 2;
                return;
            }
            // 옛 모듈에는 이 둘 중 하나가 없다.
            if (!NativeLibrary.TryGetExport(lib, "xc_session_new", out _) ||
                !NativeLibrary.TryGetExport(lib, "xc_session_host_model_hwpx", out _))
            { LoadError = "공동 편집 모듈이 오래되어 쓸 수 없습니다"; _state = 2; return; }
            // Deck support is checked separately and never makes the whole load fail. Missing
            // `xd_*` exports only leave `_deck` false.
            _deck = NativeLibrary.TryGetExport(lib, "xd_session_new", out _) &&
                    NativeLibrary.TryGetExport(lib, "xd_session_state_json", out _);
            _state = 1;
        }
        catch (Exception ex) { LoadError = ex.Message; _state = 2; }
    }

    /// <summary>
    /// Reading this property is what triggers the lazy probe. Every factory checks it before
    /// calling into the module.
    /// </summary>
    public static bool Available { get { Probe(); return _state == 1; } }

    /// <summary>슬라이드(덱) 공동 편집 기계(xd_*) — 모듈이 있어도 없을 수 있어 따로 묻는다.</summary>
    public static bool DeckAvailable { get { Probe(); return _state == 1 && _deck; } }

    /// <summary>
    /// Stays empty until `Probe` records a failure, so an empty value also means "loaded" or "not
    /// yet tried".
    /// </summary>
    public static string LoadError { get; private set; } = "";

    /// <summary>새 client_id — 0 이 아닌 53비트 무작위.</summary>
    public static ulong NewClientId()
    {
        // Eight random bytes from the cryptographic generator are read as one 64-bit value.
        Span<byte> b = stackalloc byte[8];
        RandomNumberGenerator.Fill(b);
        // The mask keeps the low 53 bits, giving at most 2^53−1 = 9007199254740991. Any integer in
        // that range is exactly representable as a double.
        ulong v = BitConverter.ToUInt64(b) & 0x001F_FFFF_FFFF_FFFFUL;
        // Zero is reserved as "no id": a masked result of 0 becomes 1, so the id is never 0.
        return v == 0 ? 1UL : v;
    }

    /// <summary>사용자 ID 의 커서 색 — 엔진이 정한다.</summary>
    public static unsafe string ColorFor(string userId)
    {
        // When the module is absent, every user gets this same fallback, which is also used when
        // the engine returns no string.
        if (!Available) return "#2f80ed"; // 모듈이 없으면 기본 색
        // The UTF-8 bytes are pinned for the duration of the native call and passed as a C `char*`
        // through the `sbyte*` cast.
        fixed (byte* v = XcNative.Utf8(userId))
            return XcNative.TakeString(XcNative.xc_color_for((sbyte*)v)) ?? "#2f80ed";
    }
}

/// <summary>공동 편집 한 방(세션) — 엔진의 <c>xc_session_*</c> 을 감싼다.</summary>
public sealed class CoreCollabSession : IDisposable
{
    /// <summary>
    /// Native session handle. It is reset to 0 by `Dispose`, after which every member using `S`
    /// throws.
    /// </summary>
    nint _s; // 0 = 떠난 뒤

    public ulong ClientId { get; }

    CoreCollabSession(nint s, ulong clientId) { _s = s; ClientId = clientId; }

    /// <summary>
    /// All wrappers go through this guard, so using a disposed session raises
    /// `ObjectDisposedException` instead of passing a zero handle to the engine.
    /// </summary>
    nint S => _s != 0 ? _s : throw new ObjectDisposedException(nameof(CoreCollabSession));

    /// <summary>세션을 만든다 — 모듈을 못 싣거나 만들지 못하면 null + 오류 내용.</summary>
    public static CoreCollabSession? Create(ulong clientId, out string? error)
    {
        error = null;
        // Checking availability first means a missing module is reported through `error` with
        // `LoadError`, not through an exception.
        if (!CoreCollab.Available) { error = CoreCollab.LoadError; return null; }
        // Only the three load-related exception types are caught and turned into an error message;
        // any other exception propagates to the caller.
        try
        {
            var s = XcNative.xc_session_new(clientId);
            // A zero handle means the engine refused to create a session. The error then names the
            // failing function.
            if (s == 0) { error = "xc_session_new"; return null; }
            return new CoreCollabSession(s, clientId);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        { error = ex.Message; return null; }
    }

    public void Dispose()
    {
        // Dispose can be called repeatedly: the second call sees 0 and does nothing, so the handle
        // is never freed twice.
        if (_s == 0) return;
        XcNative.xc_session_free(_s);
        _s = 0;
    }

    /// <summary>
    /// For an empty span, `GetPinnableReference` yields a null reference, so the engine receives a
    /// null pointer with length 0.
    /// </summary>
    public unsafe int Import(ReadOnlySpan<byte> data)
    { fixed (byte* p = &data.GetPinnableReference()) return XcNative.xc_session_import(S, p, (nuint)data.Length); }

    public unsafe int ImportText(string text)
    { fixed (byte* v = XcNative.Utf8(text)) return XcNative.xc_session_import_text(S, (sbyte*)v); }

    public void Start() => XcNative.xc_session_start(S);

    /// <summary>
    /// Returns the engine's signed result unchanged.
    /// </summary>
    public unsafe long Receive(ReadOnlySpan<byte> frame)
    { fixed (byte* p = &frame.GetPinnableReference()) return XcNative.xc_session_receive(S, p, (nuint)frame.Length); }

    /// <summary>내보낼 프레임을 낸다.</summary>
    public unsafe byte[] NextOutgoing()
    { nuint n; return XcNative.TakeBytes(XcNative.xc_session_next_outgoing(S, &n), n); }

    public unsafe string HostReset()
    { return XcNative.TakeString(XcNative.xc_session_host_reset(S)) ?? ""; }

    public unsafe void HostSet(string text)
    { fixed (byte* v = XcNative.Utf8(text)) XcNative.xc_session_host_set(S, (sbyte*)v); }

    /// <summary>
    /// The engine writes the range into the locals `s` and `e`, because `out` parameters cannot
    /// have their address taken directly. The values are then copied out. The string may be null,
    /// which callers must handle.
    /// </summary>
    public unsafe string? HostDelta(out uint start, out uint end)
    {
        uint s = 0, e = 0;
        var r = XcNative.TakeString(XcNative.xc_session_host_delta(S, &s, &e));
        start = s; end = e;
        return r;
    }

    /// <summary>
    /// `start` and `end` are passed through unchanged; the engine interprets them and returns its
    /// own status code.
    /// </summary>
    public unsafe int HostEdit(uint start, uint end, string text)
    { fixed (byte* v = XcNative.Utf8(text)) return XcNative.xc_session_host_edit(S, start, end, (sbyte*)v); }

    public unsafe void SetUserJson(string json)
    { fixed (byte* v = XcNative.Utf8(json)) XcNative.xc_session_set_user_json(S, (sbyte*)v); }

    public unsafe void SetState(string state)
    { fixed (byte* v = XcNative.Utf8(state)) XcNative.xc_session_set_state(S, (sbyte*)v); }

    /// <summary>
    /// `anchor` and `head` go to the engine as-is with no range check here.
    /// </summary>
    public void SetCursor(uint anchor, uint head)
    { XcNative.xc_session_set_cursor(S, anchor, head); }

    /// <summary>이웃의 커서(JSON 배열 — 없으면 "[]").</summary>
    public unsafe string RemoteCursorsJson()
    { return XcNative.TakeString(XcNative.xc_session_remote_cursors(S)) ?? "[]"; }

    /// <summary>참여자(JSON — 없으면 "[]").</summary>
    public unsafe string ParticipantsJson()
    { return XcNative.TakeString(XcNative.xc_session_participants(S)) ?? "[]"; }

    /// <summary>세션 상태(JSON — 없으면 "{}").</summary>
    public unsafe string StatusJson()
    { return XcNative.TakeString(XcNative.xc_session_status(S)) ?? "{}"; }

    /// <summary>
    /// `revision` is sent as UTF-8 to the engine's snapshot-done call.
    /// </summary>
    public unsafe void SnapshotDone(string revision)
    { fixed (byte* v = XcNative.Utf8(revision)) XcNative.xc_session_snapshot_done(S, (sbyte*)v); }

    /// <summary>문서 모델(JSON — 없으면 "null").</summary>
    public unsafe string ModelJson()
    { return XcNative.TakeString(XcNative.xc_session_model_json(S)) ?? "null"; }

    /// <summary>호스트 모델을 HWPX 바이트로 낸다.</summary>
    public unsafe byte[] HostModelHwpx()
    { nuint n; return XcNative.TakeBytes(XcNative.xc_session_host_model_hwpx(S, &n), n); }

    /// <summary>쌓인 노드 연산을 꺼낸다(JSON 배열 — 없으면 "[]").</summary>
    public unsafe string TakeNodeOpsJson()
    { return XcNative.TakeString(XcNative.xc_session_take_node_ops_json(S)) ?? "[]"; }

    /// <summary>
    /// Returns the engine's status from applying the ops JSON.
    /// </summary>
    public unsafe int ApplyNodeOpsJson(string ops)
    { fixed (byte* v = XcNative.Utf8(ops)) return XcNative.xc_session_apply_node_ops_json(S, (sbyte*)v); }
}

/// <summary>공동 편집 채널 — 엔진의 <c>xc_channel_*</c> 을 감싼다. 모듈이 없거나 만들지 못하면 <c>null</c>.</summary>
public sealed class CoreCollabChannel : IDisposable
{
    /// <summary>
    /// Channel handle, with the same zero-after-dispose rule as the session handle.
    /// </summary>
    nint _c; // 0 = 떠난 뒤

    CoreCollabChannel(nint c) { _c = c; }

    /// <summary>
    /// Unlike the session factories, this gives no error text and catches no exceptions. Both an
    /// unavailable module and a zero handle simply yield null.
    /// </summary>
    public static CoreCollabChannel? Create(ulong clientId)
    {
        if (!CoreCollab.Available) return null;
        var c = XcNative.xc_channel_new(clientId);
        return c != 0 ? new CoreCollabChannel(c) : null;
    }

    /// <summary>
    /// Guard used by every channel call after disposal.
    /// </summary>
    nint C => _c != 0 ? _c : throw new ObjectDisposedException(nameof(CoreCollabChannel));

    /// <summary>
    /// Frees the handle once and zeroes it, so a repeated `Dispose` is harmless.
    /// </summary>
    public void Dispose() { if (_c != 0) { XcNative.xc_channel_free(_c); _c = 0; } }

    /// <summary>
    /// Empty frames pass a null pointer with length 0, as in the session wrappers.
    /// </summary>
    public unsafe long Receive(ReadOnlySpan<byte> frame)
    { fixed (byte* p = &frame.GetPinnableReference()) return XcNative.xc_channel_receive(C, p, (nuint)frame.Length); }

    /// <summary>밖으로 나갈 바이트를 내보낸다.</summary>
    public unsafe byte[] NextOutgoing()
    { nuint n; return XcNative.TakeBytes(XcNative.xc_channel_next_outgoing(C, &n), n); }

    /// <summary>채널 상태(JSON — 없으면 "{}").</summary>
    public unsafe string StatusJson()
    { return XcNative.TakeString(XcNative.xc_channel_status(C)) ?? "{}"; }

    /// <summary>대화 글 하나(JSON)를 보낸다.</summary>
    public unsafe void ChatPush(string msgJson)
    { fixed (byte* v = XcNative.Utf8(msgJson)) XcNative.xc_channel_chat_push(C, (sbyte*)v); }

    /// <summary>대화 목록(JSON 배열 — 없으면 "[]").</summary>
    public unsafe string ChatListJson()
    { return XcNative.TakeString(XcNative.xc_channel_chat_list(C)) ?? "[]"; }

    /// <summary>스레드 목록(JSON 배열 — 없으면 "[]").</summary>
    public unsafe string ThreadsJson()
    { return XcNative.TakeString(XcNative.xc_channel_threads(C)) ?? "[]"; }

    /// <summary>스레드 하나(JSON)를 넣거나 고친다.</summary>
    public unsafe int ThreadPut(string threadJson)
    { fixed (byte* v = XcNative.Utf8(threadJson)) return XcNative.xc_channel_thread_put(C, (sbyte*)v); }
}

/// <summary>슬라이드(덱) 공동 편집 방 — 엔진의 <c>xd_session_*</c> 을 감싼다.</summary>
public sealed class CoreDeckSession : IDisposable
{
    /// <summary>
    /// Deck session handle; it is 0 after `Dispose`.
    /// </summary>
    nint _s; // 0 = 떠난 뒤

    public ulong ClientId { get; }

    CoreDeckSession(nint s, ulong clientId) { _s = s; ClientId = clientId; }

    /// <summary>덱 공동 편집(xd_*)을 아는 모듈에서만 만든다 — 아니면 null + 오류 내용.</summary>
    public static CoreDeckSession? Create(ulong clientId, out string? error)
    {
        error = null;
        // Deck support needs both a loaded module and the `xd_*` exports, so this check covers
        // both conditions.
        if (!CoreCollab.DeckAvailable)
        {
            // The message distinguishes "module loaded but lacks deck functions" from "module not
            // loaded at all", which reuses `LoadError`.
            error = CoreCollab.Available
                ? "이 판의 공동 편집 모듈에는 슬라이드 공동 편집(xd_*)이 없습니다"
                : CoreCollab.LoadError;
            return null;
        }
        try
        {
            var s = XcNative.xd_session_new(clientId);
            // A zero handle from the engine becomes null with the function name as the error.
            if (s == 0) { error = "xd_session_new"; return null; }
            return new CoreDeckSession(s, clientId);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        { error = ex.Message; return null; } // CoreCollabSession.Create 와 같은 갈래
    }

    /// <summary>
    /// Disposal guard for every deck call.
    /// </summary>
    nint S => _s != 0 ? _s : throw new ObjectDisposedException(nameof(CoreDeckSession));

    public void Dispose()
    {
        // Freed only while non-zero, then cleared so later calls throw instead of reusing the
        // handle.
        if (_s != 0) { XcNative.xd_session_free(_s); _s = 0; }
    }

    public void Start() => XcNative.xd_session_start(S);

    /// <summary>
    /// Marked `unsafe` only in a local block, so the method signature stays safe for callers.
    /// </summary>
    public int Receive(ReadOnlySpan<byte> frame)
    {
        unsafe { fixed (byte* p = &frame.GetPinnableReference()) return XcNative.xd_session_receive(S, p, (nuint)frame.Length); }
    }

    /// <summary>내보낼 프레임.</summary>
    public byte[] NextOutgoing()
    { unsafe { nuint n; return XcNative.TakeBytes(XcNative.xd_session_next_outgoing(S, &n), n); } }

    /// <summary>
    /// Passes the PPTX bytes, pinned, to the engine and returns its integer result unchanged.
    /// </summary>
    public int SeedPptx(ReadOnlySpan<byte> pptx)
    { unsafe { fixed (byte* p = &pptx.GetPinnableReference()) return XcNative.xd_session_seed_pptx(S, p, (nuint)pptx.Length); } }

    /// <summary>
    /// Same pinning pattern as `SeedPptx`, but calls the engine's commit entry point.
    /// </summary>
    public int CommitPptx(ReadOnlySpan<byte> pptx)
    { unsafe { fixed (byte* p = &pptx.GetPinnableReference()) return XcNative.xd_session_commit_pptx(S, p, (nuint)pptx.Length); } }

    /// <summary>
    /// Any non-zero engine result reads as true.
    /// </summary>
    public bool HasRemoteChanges => XcNative.xd_session_has_remote_changes(S) != 0;

    /// <summary>현재 제시 꾸러미(PPTX) 바이트.</summary>
    public byte[] PresentationPptx()
    { unsafe { nuint n; return XcNative.TakeBytes(XcNative.xd_session_presentation_pptx(S, &n), n); } }

    /// <summary>스냅샷 꾸러미(PPTX) 바이트.</summary>
    public byte[] SnapshotPptx()
    { unsafe { nuint n; return XcNative.TakeBytes(XcNative.xd_session_snapshot_pptx(S, &n), n); } }

    /// <summary>
    /// The revision string is passed as UTF-8 to the deck engine's snapshot-done call.
    /// </summary>
    public void SnapshotDone(string revision)
    { unsafe { fixed (byte* v = XcNative.Utf8(revision)) XcNative.xd_session_snapshot_done(S, (sbyte*)v); } }

    /// <summary>유저 칸(JSON)을 적는다.</summary>
    public int SetUserJson(string json)
    { unsafe { fixed (byte* v = XcNative.Utf8(json)) return XcNative.xd_session_set_user_json(S, (sbyte*)v); } }

    /// <summary>고른 슬라이드와 도형 번호들을 엔진에 알린다.</summary>
    public void SetSelection(uint slide, ReadOnlySpan<uint> shapes)
    { unsafe { fixed (uint* p = &shapes.GetPinnableReference()) XcNative.xd_session_set_selection(S, slide, p, (nuint)shapes.Length); } }

    /// <summary>방 상태(JSON — 없으면 "{}").</summary>
    public string StateJson()
    { unsafe { return XcNative.TakeString(XcNative.xd_session_state_json(S)) ?? "{}"; } }
}
