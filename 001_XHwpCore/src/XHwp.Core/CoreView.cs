using System;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwp.Core;

public static unsafe class CoreView
{
    // ---- HWP 세션 ----
    public static JsonObject OpenMessages() => JsonNode.Parse(CoreConvert.Take(Xhwp.xhwp_open_messages_json()) ?? "{}") as JsonObject ?? new JsonObject();

    internal static byte[] TakeBytes(byte* p, nuint len)
    {
        if (p == null) return [];
        try { return new ReadOnlySpan<byte>(p, checked((int)len)).ToArray(); }
        finally { Xhwp.xhwp_bytes_free(p, len); }
    }

    internal static string Error(sbyte* err) => CoreConvert.Take(err) ?? "unknown error";
}
