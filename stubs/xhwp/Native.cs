// A plain stand-in for the xhwp engine: not the engine, only the least that lets XHwp.Core run
// here. Strings and buffers it hands out are allocated natively and freed by xhwp_string_free
// and xhwp_bytes_free; handles are GC handles of the stand-in's own objects.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwpStub;

static unsafe class N
{
    public static sbyte* Str(string? s)
    {
        if (s == null) return null;
        var b = Encoding.UTF8.GetBytes(s);
        var p = (byte*)NativeMemory.Alloc((nuint)b.Length + 1);
        b.CopyTo(new Span<byte>(p, b.Length));
        p[b.Length] = 0;
        return (sbyte*)p;
    }

    public static sbyte* Json(JsonNode? n) => Str(n?.ToJsonString() ?? "null");

    public static byte* Bytes(ReadOnlySpan<byte> b, nuint* len)
    {
        var p = (byte*)NativeMemory.Alloc((nuint)Math.Max(1, b.Length));
        b.CopyTo(new Span<byte>(p, b.Length));
        if (len != null) *len = (nuint)b.Length;
        return p;
    }

    public static string? S(sbyte* p) => p == null ? null : Marshal.PtrToStringUTF8((nint)p);

    public static JsonNode? J(sbyte* p)
    {
        try { return S(p) is { } s ? JsonNode.Parse(s) : null; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    public static ReadOnlySpan<byte> Span(byte* p, nuint len) => p == null ? default : new(p, checked((int)len));

    public static void Err(sbyte** e, string msg) { if (e != null) *e = Str(msg); }

    public static void* Handle(object o) => (void*)GCHandle.ToIntPtr(GCHandle.Alloc(o));
    public static T Get<T>(void* p) where T : class => (T)GCHandle.FromIntPtr((nint)p).Target!;
    public static void Free(void* p) { if (p != null) GCHandle.FromIntPtr((nint)p).Free(); }

    public static byte B(bool v) => v ? (byte)1 : (byte)0;

    /// <summary>A number however it was made (parsed, or set from an int, uint, double …); 0 otherwise.</summary>
    public static long Num(JsonNode? n) => n is JsonValue v && v.GetValueKind() == System.Text.Json.JsonValueKind.Number
        ? (long)double.Parse(v.ToJsonString(), System.Globalization.CultureInfo.InvariantCulture) : 0;

    public static XhwpPos Pos(JsonNode? n)
    {
        var p = new XhwpPos();
        if (n is not JsonObject o) return p;
        p.sec = (uint)Num(o["sec"]); p.para = (uint)Num(o["para"]); p.off = (uint)Num(o["off"]);
        if (o["path"] is JsonArray path)
            for (int i = 0; i < path.Count && i < 8; i++)
            {
                p.path[i] = new XhwpCellStep { para = (uint)Num(path[i]?["para"]), ctrl = (ushort)Num(path[i]?["ctrl"]), cell = (ushort)Num(path[i]?["cell"]) };
                p.depth = (uint)i + 1;
            }
        return p;
    }

    public static JsonObject Json(in XhwpPos p)
    {
        var path = new JsonArray();
        for (int i = 0; i < p.depth && i < 8; i++)
            path.Add((JsonNode)new JsonObject { ["para"] = p.path[i].para, ["ctrl"] = p.path[i].ctrl, ["cell"] = p.path[i].cell });
        return new JsonObject { ["sec"] = p.sec, ["path"] = path, ["para"] = p.para, ["off"] = p.off };
    }
}

static unsafe class Exports
{
    static sbyte* _version;
    [ThreadStatic] static string? _panic;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_version")]
    static sbyte* Version() => _version != null ? _version : _version = N.Str("xhwp stand-in 1.0 (plain text engine)");

    [UnmanagedCallersOnly(EntryPoint = "xhwp_debug_panic")]
    static byte DebugPanic(sbyte* msg) { _panic = N.S(msg) ?? ""; return 1; }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_last_panic")]
    static sbyte* LastPanic() { var p = N.Str(_panic); _panic = null; return p; }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_string_free")]
    static void StringFree(sbyte* s) => NativeMemory.Free(s);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_bytes_free")]
    static void BytesFree(byte* p, nuint len) => NativeMemory.Free(p);
}
