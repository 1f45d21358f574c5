/*
 * Paragraph-level reads for CoreEditor: each passes a pinned position to native and copies the
 * returned UTF-8 through Take, with shape snapshots parsed to JsonObject or null.
 */
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwp.Core;

public sealed unsafe partial class CoreEditor
{
    /// <summary>문단 모양 읽기 스냅샷.</summary>
    public JsonObject? ParaShape(XhwpPos p) =>
        Take(Xhwp.xhwp_editor_para_shape_json(Ptr, &p)) is { } s ? JsonNode.Parse(s) as JsonObject : null;

    /// <summary>글자 모양 읽기 스냅샷.</summary>
    public JsonObject? CharShape(XhwpPos p) =>
        Take(Xhwp.xhwp_editor_char_shape_json(Ptr, &p)) is { } s ? JsonNode.Parse(s) as JsonObject : null;

    public string? ParagraphText(XhwpPos para) => Take(Xhwp.xhwp_editor_text(Ptr, &para));

    public uint ParagraphCount(XhwpPos para) => Xhwp.xhwp_editor_list_len(Ptr, &para);
}
