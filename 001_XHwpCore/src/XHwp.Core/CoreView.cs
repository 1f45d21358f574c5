/*
 * Turns native results into managed values. JSON strings are parsed into a JsonObject, and an
 * empty object is used when the string is null or is not an object. Native byte buffers are copied
 * into arrays and then released with their length.
 */
using System;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwp.Core;

public static unsafe class CoreView
{
    // ---- HWP 세션 ----
    public static JsonObject OpenMessages() => JsonNode.Parse(CoreConvert.Take(Xhwp.xhwp_open_messages_json()) ?? "{}") as JsonObject ?? new JsonObject();

    /// <summary>바이트와 이름으로 열 형식을 고른다(<c>{format, kind, …}</c>).</summary>
    public static JsonObject Route(ReadOnlySpan<byte> bytes, string name)
    {
        // The name is converted to UTF-8 and pinned together with the input, so both pointers stay
        // valid during the routing call.
        fixed (byte* b = bytes, n = CoreConvert.Utf8(name))
            return JsonNode.Parse(CoreConvert.Take(Xhwp.xhwp_open_route(b, (nuint)bytes.Length, (sbyte*)n)) ?? "{}") as JsonObject ?? new JsonObject();
    }

    internal static byte[] TakeBytes(byte* p, nuint len)
    {
        if (p == null) return [];
        // The checked cast throws for lengths above int.MaxValue, and the finally block still
        // frees the buffer in that case.
        try { return new ReadOnlySpan<byte>(p, checked((int)len)).ToArray(); }
        finally { Xhwp.xhwp_bytes_free(p, len); }
    }

    /// <summary>
    /// A fixed message is used when the converted error text is null.
    /// </summary>
    internal static string Error(sbyte* err) => CoreConvert.Take(err) ?? "unknown error";
}
