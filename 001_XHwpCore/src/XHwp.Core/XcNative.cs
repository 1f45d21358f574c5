/*
 * Declares the P/Invoke surface of the native xhwp_collab library and two helpers that move
 * strings and byte buffers across it. There are three handle families, xc_session, xc_channel and
 * xd_session. Each has a constructor that returns an nint handle and a matching free function, and
 * every other call in that family takes the handle as its first argument. Managed strings go in as
 * NUL-terminated UTF-8 arrays built by Utf8, which must be fixed in memory to get the sbyte*
 * arguments. Native strings and buffers come back as raw pointers; TakeString and TakeBytes copy
 * them into managed memory and then release them.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace XHwp.Core;

/// <summary>xhwp_collab.dll의 C ABI P/Invoke 선언. 핸들은 nint(ctypes port와 동일).</summary>
internal static class XcNative
{
    /// <summary>
    /// The name has no extension, so the .NET runtime adds the platform's library prefix and suffix
    /// when it probes for the file. All declarations below bind to this one library.
    /// </summary>
    private const string Lib = "xhwp_collab";

    /// <summary>
    /// Every declaration uses Cdecl. ExactSpelling stops the runtime from trying A/W-suffixed entry
    /// points, so each EntryPoint must match the exported symbol exactly. The returned handle is
    /// opaque to managed code and must eventually be passed to xc_session_free exactly once.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xc_session_new", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint xc_session_new(ulong client_id);

    [DllImport(Lib, EntryPoint = "xc_session_free", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void xc_session_free(nint s);

    /// <summary>
    /// This is the release function TakeString calls. Pointers it receives must not be used again
    /// afterwards.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xc_string_free", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void xc_string_free(sbyte* p);

    /// <summary>
    /// Unlike the string release, this takes the buffer length as well, so TakeBytes passes back
    /// the same len the producing call reported.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xc_bytes_free", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void xc_bytes_free(byte* p, nuint len);

    /// <summary>
    /// Takes a raw pointer plus an explicit length, so the buffer need not be NUL-terminated. The
    /// int result is returned as-is and is not interpreted here.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xc_session_import", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int xc_session_import(nint s, byte* data, nuint len);

    /// <summary>
    /// The text argument is expected as a NUL-terminated UTF-8 pointer, the shape Utf8 produces.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xc_session_import_text", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int xc_session_import_text(nint s, sbyte* text);

    /// <summary>
    /// The join_link variant below takes the same four strings plus one extra link argument.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xc_session_join", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void xc_session_join(nint s, sbyte* session_token, sbyte* doc, sbyte* channel, sbyte* drive_token);

    [DllImport(Lib, EntryPoint = "xc_session_join_link", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void xc_session_join_link(nint s, sbyte* session_token, sbyte* doc, sbyte* channel, sbyte* drive_token, sbyte* link);

    [DllImport(Lib, EntryPoint = "xc_session_start", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void xc_session_start(nint s);

    /// <summary>
    /// Returns a 64-bit signed result, unlike the int results of the xd family's receive.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xc_session_receive", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe long xc_session_receive(nint s, byte* data, nuint len);

    /// <summary>
    /// The buffer length is written through the len out-pointer. That pointer together with the
    /// returned pointer is the pair TakeBytes expects.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xc_session_next_outgoing", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe byte* xc_session_next_outgoing(nint s, nuint* len);

    [DllImport(Lib, EntryPoint = "xc_session_host_reset", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte* xc_session_host_reset(nint s);

    [DllImport(Lib, EntryPoint = "xc_session_host_set", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void xc_session_host_set(nint s, sbyte* text);

    /// <summary>
    /// Besides the returned string, it writes two uint range bounds through the start and end
    /// out-pointers.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xc_session_host_delta", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte* xc_session_host_delta(nint s, uint* start, uint* end);

    /// <summary>
    /// Here the range bounds go in by value. Compare the delta call above, which returns them
    /// through pointers.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xc_session_host_edit", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int xc_session_host_edit(nint s, uint start, uint end, sbyte* text);

    [DllImport(Lib, EntryPoint = "xc_session_set_user", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void xc_session_set_user(nint s, sbyte* id, sbyte* name, sbyte* color);

    /// <summary>
    /// Anchor and head are passed as separate uint values, so a selection can run in either
    /// direction.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xc_session_set_cursor", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void xc_session_set_cursor(nint s, uint anchor, uint head);

    [DllImport(Lib, EntryPoint = "xc_session_remote_cursors", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte* xc_session_remote_cursors(nint s);

    [DllImport(Lib, EntryPoint = "xc_session_set_user_json", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void xc_session_set_user_json(nint s, sbyte* json);

    [DllImport(Lib, EntryPoint = "xc_session_participants", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte* xc_session_participants(nint s);

    [DllImport(Lib, EntryPoint = "xc_session_status", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte* xc_session_status(nint s);

    [DllImport(Lib, EntryPoint = "xc_session_snapshot_done", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void xc_session_snapshot_done(nint s, sbyte* drive_revision);

    [DllImport(Lib, EntryPoint = "xc_session_model_json", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte* xc_session_model_json(nint s);

    [DllImport(Lib, EntryPoint = "xc_session_host_model_hwpx", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe byte* xc_session_host_model_hwpx(nint s, nuint* len);

    [DllImport(Lib, EntryPoint = "xc_session_take_node_ops_json", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte* xc_session_take_node_ops_json(nint s);

    [DllImport(Lib, EntryPoint = "xc_session_apply_node_ops_json", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int xc_session_apply_node_ops_json(nint s, sbyte* ops);

    [DllImport(Lib, EntryPoint = "xc_session_set_state", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void xc_session_set_state(nint s, sbyte* state);

    /// <summary>
    /// Neither color function takes a session or channel handle, so they can be called without
    /// creating one.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xc_color_for", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte* xc_color_for(sbyte* user_id);

    /// <summary>
    /// The client id is passed as ulong, the same type the constructors take.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xc_color_resolve", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte* xc_color_resolve(sbyte* mine, ulong my_client, sbyte* others_json);

    /// <summary>
    /// Channel handles come from a separate constructor and are released with xc_channel_free. They
    /// are all nint, so nothing in the types stops a session handle from being passed here by
    /// mistake.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xc_channel_new", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint xc_channel_new(ulong client_id);

    [DllImport(Lib, EntryPoint = "xc_channel_free", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void xc_channel_free(nint c);

    [DllImport(Lib, EntryPoint = "xc_channel_join", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void xc_channel_join(nint c, sbyte* session_token, sbyte* doc, sbyte* drive_token, sbyte* link);

    [DllImport(Lib, EntryPoint = "xc_channel_receive", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe long xc_channel_receive(nint c, byte* data, nuint len);

    [DllImport(Lib, EntryPoint = "xc_channel_next_outgoing", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe byte* xc_channel_next_outgoing(nint c, nuint* len);

    [DllImport(Lib, EntryPoint = "xc_channel_status", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte* xc_channel_status(nint c);

    [DllImport(Lib, EntryPoint = "xc_channel_chat_push", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void xc_channel_chat_push(nint c, sbyte* msg_json);

    [DllImport(Lib, EntryPoint = "xc_channel_chat_list", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte* xc_channel_chat_list(nint c);

    [DllImport(Lib, EntryPoint = "xc_channel_thread_put", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int xc_channel_thread_put(nint c, sbyte* thread_json);

    [DllImport(Lib, EntryPoint = "xc_channel_threads", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte* xc_channel_threads(nint c);

    /// <summary>
    /// The xd family has its own constructor and xd_session_free. Its handles are not
    /// interchangeable with xc_session handles even though both are nint.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xd_session_new", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint xd_session_new(ulong client_id);

    [DllImport(Lib, EntryPoint = "xd_session_free", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void xd_session_free(nint s);

    [DllImport(Lib, EntryPoint = "xd_session_join", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void xd_session_join(nint s, sbyte* token, sbyte* doc, sbyte* channel, sbyte* drive_token, sbyte* link);

    [DllImport(Lib, EntryPoint = "xd_session_start", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern void xd_session_start(nint s);

    [DllImport(Lib, EntryPoint = "xd_session_receive", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int xd_session_receive(nint s, byte* data, nuint len);

    [DllImport(Lib, EntryPoint = "xd_session_next_outgoing", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe byte* xd_session_next_outgoing(nint s, nuint* len);

    /// <summary>
    /// Seed and commit both take a raw byte buffer with an explicit length and return an int that
    /// is passed through unchanged.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xd_session_seed_pptx", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int xd_session_seed_pptx(nint s, byte* data, nuint len);

    [DllImport(Lib, EntryPoint = "xd_session_commit_pptx", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int xd_session_commit_pptx(nint s, byte* data, nuint len);

    /// <summary>
    /// Returns a raw byte rather than a marshaled bool, so callers compare it against zero
    /// themselves.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xd_session_has_remote_changes", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern byte xd_session_has_remote_changes(nint s);

    [DllImport(Lib, EntryPoint = "xd_session_presentation_pptx", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe byte* xd_session_presentation_pptx(nint s, nuint* len);

    [DllImport(Lib, EntryPoint = "xd_session_snapshot_pptx", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe byte* xd_session_snapshot_pptx(nint s, nuint* len);

    [DllImport(Lib, EntryPoint = "xd_session_snapshot_done", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void xd_session_snapshot_done(nint s, sbyte* revision);

    [DllImport(Lib, EntryPoint = "xd_session_set_user_json", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe int xd_session_set_user_json(nint s, sbyte* json);

    /// <summary>
    /// Shapes are passed as a pointer to a uint array plus its element count n. An empty selection
    /// can be sent as n equal to 0.
    /// </summary>
    [DllImport(Lib, EntryPoint = "xd_session_set_selection", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe void xd_session_set_selection(nint s, uint slide, uint* shapes, nuint n);

    [DllImport(Lib, EntryPoint = "xd_session_state_json", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
    internal static extern unsafe sbyte* xd_session_state_json(nint s);

    /// <summary>
    /// Appends "\0" before encoding, so the array carries its own terminator. For example, "ab"
    /// becomes the three bytes 0x61 0x62 0x00, while "가" becomes four bytes, three for the
    /// character and one for the terminator. A null input returns null, which lets a caller pass a
    /// null pointer for an optional argument.
    /// </summary>
    internal static byte[]? Utf8(string? s) =>
        s is null ? null : Encoding.UTF8.GetBytes(s + "\0");

    /// <summary>커널 문자열 반환 헬퍼: null이면 문서/세션이 진실이므로 그대로 null 전파.</summary>
    internal static unsafe string? TakeString(sbyte* p)
    {
        // A null result is passed through without calling the release function, so nothing is
        // freed for it.
        if (p == null) return null;
        // The string is decoded up to the first NUL byte and copied into a managed string before
        // the finally block releases the native memory. Because the release sits in finally, the
        // pointer is freed even if decoding throws, and it is never read after being freed.
        try { return Marshal.PtrToStringUTF8((nint)p); }
        finally { xc_string_free(p); }
    }

    /// <summary>
    /// Copies len bytes out of native memory and then releases them with xc_bytes_free, passing the
    /// same length back.
    /// </summary>
    internal static unsafe byte[]? TakeBytes(byte* p, nuint len)
    {
        // A null pointer returns null without calling xc_bytes_free, whatever len holds.
        if (p == null) return null;
        // The checked cast throws OverflowException when len exceeds int.MaxValue, because a span
        // cannot be larger than that. The finally block still frees the buffer in that case. For
        // example, len 3 produces a new three-byte managed array, and len 0 produces an empty
        // array.
        try { return new ReadOnlySpan<byte>(p, checked((int)len)).ToArray(); }
        finally { xc_bytes_free(p, len); }
    }
}
