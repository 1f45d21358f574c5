// A plain stand-in for the xhwp engine: review, live ops, pictures and view state.
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwpStub;

sealed partial class Editor
{
    JsonObject? ReviewCommand(string id, XhwpCmdCtx ctx, JsonObject p) => null;
}
