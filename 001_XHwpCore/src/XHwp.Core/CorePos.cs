/*
 * Helpers for the native position struct, whose path holds up to eight nested steps, of which the
 * first depth are in use. Same, ToJson and FromJson all stop at eight, so deeper steps are
 * ignored.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace XHwp.Core;

/// <summary>XhwpPos 구조체 편의 생성·비교·JSON 변환.</summary>
public static class Pos
{
    public const int NoGoal = int.MinValue;

    /// <summary>
    /// Depth 0 with section 0 means a top-level paragraph with no nesting.
    /// </summary>
    public static Native.XhwpPos Body(uint para, uint off) => new() { sec = 0, depth = 0, para = para, off = off };

    public static bool Same(in Native.XhwpPos a, in Native.XhwpPos b)
    {
        if (a.sec != b.sec || a.depth != b.depth || a.para != b.para || a.off != b.off) return false;
        // Only the first depth steps are compared, so stale entries past depth never affect
        // equality.
        for (uint i = 0; i < a.depth && i < 8; i++)
            if (a.path[(int)i].para != b.path[(int)i].para || a.path[(int)i].ctrl != b.path[(int)i].ctrl || a.path[(int)i].cell != b.path[(int)i].cell) return false;
        return true;
    }

    public static JsonObject ToJson(in Native.XhwpPos p, bool withOff = true)
    {
        var path = new JsonArray();
        for (uint i = 0; i < p.depth && i < 8; i++)
            path.Add(new JsonObject { ["para"] = p.path[(int)i].para, ["ctrl"] = p.path[(int)i].ctrl, ["cell"] = p.path[(int)i].cell });
        var o = new JsonObject { ["sec"] = p.sec, ["path"] = path, ["para"] = p.para };
        // When withOff is false the offset is omitted, and FromJson then reads it back as 0.
        if (withOff) o["off"] = p.off;
        return o;
    }

    /// <summary>
    /// Tries each numeric type in turn; a double is truncated (3.9 becomes 3), and null or
    /// non-numeric input gives 0.
    /// </summary>
    public static long Num(JsonNode? n) => n is JsonValue v
        ? v.TryGetValue<long>(out var l) ? l : v.TryGetValue<uint>(out var u) ? u : v.TryGetValue<int>(out var i) ? i : v.TryGetValue<ushort>(out var us) ? us : v.TryGetValue<double>(out var d) ? (long)d : 0
        : 0;

    public static Native.XhwpPos? FromJson(JsonNode? n)
    {
        // sec and para are required; a missing off becomes 0.
        if (n is not JsonObject o || o["sec"] is null || o["para"] is null) return null;
        var p = new Native.XhwpPos { sec = (uint)Num(o["sec"]), para = (uint)Num(o["para"]), off = (uint)Num(o["off"]) };
        if (o["path"] is JsonArray path)
        {
            // A path of 10 entries gives depth 8, and the extra steps are dropped.
            p.depth = (uint)Math.Min(path.Count, 8);
            for (uint i = 0; i < p.depth; i++)
            {
                var e = path[(int)i]!.AsObject();
                // ctrl and cell are narrowed to 16 bits, so 70000 becomes 4464.
                p.path[(int)i] = new Native.XhwpCellStep { para = (uint)Num(e["para"]), ctrl = (ushort)Num(e["ctrl"]), cell = (ushort)Num(e["cell"]) };
            }
        }
        return p;
    }
}
