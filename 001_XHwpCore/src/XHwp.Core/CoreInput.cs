/*
 * Holds an editing selection (anchor, caret, optional cell block, objects and ranges) and
 * round-trips it through JSON. Json writes optional parts only when they are set, and FromJson
 * rebuilds the context from the same shape.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;

namespace XHwp.Core;

/// <summary>입력 컨텍스트 — 앵커·캐럿과 선택 상태.</summary>
public sealed class InputCtx
{
    public Native.XhwpPos Anchor;
    public Native.XhwpPos Caret;
    public bool Upstream;
    public int? GoalX;
    /// <summary>표 칸 블록 선택</summary>
    public JsonNode? Cells;
    /// <summary>개체 선택</summary>
    public JsonNode? Object;

    /// <summary>여러 개체 선택(Object 가 있을 때만 내보낸다)</summary>
    public JsonArray? Objects;

    /// <summary>여러 선택 범위</summary>
    public JsonArray? Ranges;

    public InputCtx(Native.XhwpPos anchor, Native.XhwpPos caret, bool upstream = false) { Anchor = anchor; Caret = caret; Upstream = upstream; }

    /// <summary>
    /// A collapsed caret still counts as a selection while a cell block is set.
    /// </summary>
    public bool HasSelection => !Pos.Same(in Anchor, in Caret) || Cells is not null;

    public string Json()
    {
        var o = new JsonObject { ["anchor"] = Pos.ToJson(in Anchor), ["caret"] = Pos.ToJson(in Caret), ["upstream"] = Upstream };
        if (GoalX is { } gx) o["goal_x"] = gx;
        // The clone is needed because a JsonNode can have only one parent, and this context keeps
        // its own node.
        if (Cells is not null) o["cells"] = Cells.DeepClone();
        if (Object is not null) o["object"] = Object.DeepClone();
        // Objects is written only together with Object, so objects saved without Object are lost
        // on the round trip.
        if (Object is not null && Objects is { Count: > 0 }) o["objects"] = Objects.DeepClone();
        if (Ranges is { Count: > 0 }) o["ranges"] = Ranges.DeepClone();
        return o.ToJsonString();
    }

    public static InputCtx? FromJson(JsonNode? n)
    {
        // Returns null when the caret is missing; a missing anchor falls back to the caret, giving
        // an empty selection, and goal_x is truncated through Num.
        if (n is not JsonObject o || Pos.FromJson(o["caret"]) is not { } caret) return null;
        return new InputCtx(Pos.FromJson(o["anchor"]) ?? caret, caret, o["upstream"]?.GetValue<bool>() ?? false)
        {
            GoalX = o["goal_x"] is { } g ? (int)Pos.Num(g) : null,
            Cells = o["cells"]?.DeepClone(),
            Object = o["object"]?.DeepClone(),
            Objects = o["objects"]?.DeepClone() as JsonArray,
            Ranges = o["ranges"]?.DeepClone() as JsonArray,
        };
    }
}
