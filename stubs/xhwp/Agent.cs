// A plain stand-in for the xhwp engine: the agent loop, with no model of its own. It calls the
// host's model with the conversation and its tool catalog, runs the tools the model calls on the
// editor's document (a write only as the policy allows, asking the approver when it says "ask"),
// and keeps a write that was not approved as a suggestion. Tools: read_document (read), insert_text
// (write, suggest scope). Policy: {"write": "allow" | "ask" | "deny"}; loop: {"max_steps": n}.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwpStub;

sealed unsafe class Agent
{
    public delegate* unmanaged[Cdecl]<void*, sbyte*, XhwpAgentSink*, int> Model;
    public void* ModelCtx;
    public delegate* unmanaged[Cdecl]<void*, sbyte*, void> Event;
    public void* EventCtx;
    public delegate* unmanaged[Cdecl]<void*, sbyte*, int> Approver;
    public void* ApproverCtx;
    public string Write = "ask";
    public int MaxSteps = 8, Steps;
    public string Status = "idle";
    public readonly JsonArray Messages = [], Suggestions = [];
    public volatile bool Cancelled;

    public static readonly JsonArray Tools = new(
        new JsonObject { ["name"] = "read_document", ["read_only"] = true, ["scope"] = "read", ["description"] = "The document's text, a paragraph per line." },
        new JsonObject { ["name"] = "insert_text", ["read_only"] = false, ["scope"] = "suggest", ["description"] = "Inserts {text} at the end of the document." });

    void Emit(JsonObject ev)
    {
        if (Event == null) return;
        var s = N.Json(ev);
        try { Event(EventCtx, s); } finally { NativeMemory.Free(s); }
    }

    bool Approve(JsonObject request)
    {
        if (Write == "allow") return true;
        if (Write != "ask" || Approver == null) return false;
        var s = N.Json(request);
        try { return Approver(ApproverCtx, s) == 1; } finally { NativeMemory.Free(s); }
    }

    string RunTool(Editor ed, string name, JsonObject input, string id)
    {
        switch (name)
        {
            case "read_document": return string.Join("\n", ed.Doc.Body);
            case "insert_text":
                var text = (string?)input["text"] ?? "";
                if (!Approve(new JsonObject { ["tool"] = name, ["id"] = id, ["input"] = input.DeepClone() }))
                {
                    Suggestions.Add((JsonNode)new JsonObject { ["id"] = id, ["tool"] = name, ["input"] = input.DeepClone() });
                    return "not approved: kept as a suggestion";
                }
                var end = new XhwpPos { para = (uint)ed.Doc.Body.Count - 1, off = (uint)ed.Doc.Body[^1].Length };
                ed.Mutate("agent", end, () => ed.Replace(end, end, text));
                return "inserted";
            default: return $"unknown tool: {name}";
        }
    }

    public JsonObject RunTurn(Editor ed, string request)
    {
        Cancelled = false;
        Steps = 0;
        Messages.Add((JsonNode)new JsonObject { ["role"] = "user", ["content"] = request });
        string text = "", status = "max_steps";
        string? error = null;
        long inTokens = 0, outTokens = 0;
        while (Steps < MaxSteps)
        {
            if (Cancelled) { status = "cancelled"; break; }
            if (Model == null) { status = "error"; error = "no model"; break; }
            Steps++;
            var events = new List<JsonObject>();
            var sink = GCHandle.Alloc(events);
            var req = N.Json(new JsonObject { ["messages"] = Messages.DeepClone(), ["tools"] = Tools.DeepClone() });
            try { Model(ModelCtx, req, (XhwpAgentSink*)GCHandle.ToIntPtr(sink)); }
            finally { sink.Free(); NativeMemory.Free(req); }

            string step = "", stop = "";
            var calls = new List<JsonObject>();
            foreach (var ev in events)
                switch ((string?)ev["type"])
                {
                    case "text": step += (string?)ev["text"]; break;
                    case "tool_call": calls.Add(ev); break;
                    case "usage": inTokens += N.Num(ev["input_tokens"]); outTokens += N.Num(ev["output_tokens"]); break;
                    case "stop": stop = (string?)ev["reason"] ?? ""; break;
                    case "error": error = (string?)ev["message"] ?? "error"; break;
                }
            if (error != null) { status = "error"; break; }
            text += step;
            Messages.Add((JsonNode)new JsonObject
            {
                ["role"] = "assistant", ["content"] = step,
                ["tool_calls"] = new JsonArray(calls.Select(c => (JsonNode)new JsonObject { ["id"] = c["id"]?.DeepClone(), ["name"] = c["name"]?.DeepClone(), ["input_json"] = c["input_json"]?.DeepClone() }).ToArray()),
            });
            if (Cancelled) { status = "cancelled"; break; }
            if (calls.Count == 0 || stop == "end_turn") { status = "done"; break; }
            foreach (var c in calls)
            {
                var (id, name) = ((string?)c["id"] ?? "", (string?)c["name"] ?? "");
                JsonObject input;
                try { input = JsonNode.Parse((string?)c["input_json"] ?? "{}") as JsonObject ?? []; }
                catch (System.Text.Json.JsonException) { input = []; }
                var output = RunTool(ed, name, input, id);
                Emit(new JsonObject { ["type"] = "tool_result", ["id"] = id, ["name"] = name, ["output"] = output });
                Messages.Add((JsonNode)new JsonObject { ["role"] = "tool", ["tool_call_id"] = id, ["content"] = output });
            }
        }
        Status = status;
        var report = new JsonObject
        {
            ["status"] = status, ["text"] = text, ["steps"] = Steps,
            ["usage"] = new JsonObject { ["input_tokens"] = inTokens, ["output_tokens"] = outTokens },
        };
        if (error != null) report["error"] = error;
        Emit(new JsonObject { ["type"] = "turn_end", ["status"] = status });
        return report;
    }
}

sealed class AgentCancel(Agent agent) { public readonly Agent Agent = agent; }

sealed partial class Editor
{
    public readonly Agent Agent = new();
}

static unsafe class AgentExports
{
    static Agent A(XhwpEditor* e) => N.Get<Editor>(e).Agent;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_agent_tools")] static sbyte* Tools() => N.Json(Agent.Tools);

    [UnmanagedCallersOnly(EntryPoint = "xhwp_agent_configure")]
    static byte Configure(XhwpEditor* e, sbyte* policy)
    {
        if (N.J(policy) is not JsonObject o || (string?)o["write"] is not ("allow" or "ask" or "deny") || (string?)o["write"] is not { } w) return 0;
        A(e).Write = w;
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_agent_loop_configure")]
    static byte LoopConfigure(XhwpEditor* e, sbyte* json)
    {
        if (N.J(json) is not JsonObject o || N.Num(o["max_steps"]) <= 0) return 0;
        A(e).MaxSteps = (int)N.Num(o["max_steps"]);
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_agent_loop_reset")]
    static void LoopReset(XhwpEditor* e) { A(e).Messages.Clear(); A(e).Suggestions.Clear(); A(e).Steps = 0; A(e).Status = "idle"; }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_agent_loop_state_json")]
    static sbyte* LoopState(XhwpEditor* e) => N.Json(new JsonObject { ["messages"] = A(e).Messages.Count, ["steps"] = A(e).Steps, ["status"] = A(e).Status });

    [UnmanagedCallersOnly(EntryPoint = "xhwp_agent_run_turn")]
    static sbyte* RunTurn(XhwpEditor* e, sbyte* request) => N.Json(A(e).RunTurn(N.Get<Editor>(e), N.S(request) ?? ""));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_agent_set_model")]
    static void SetModel(XhwpEditor* e, delegate* unmanaged[Cdecl]<void*, sbyte*, XhwpAgentSink*, int> f, void* ctx) { A(e).Model = f; A(e).ModelCtx = ctx; }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_agent_set_event_callback")]
    static void SetEvent(XhwpEditor* e, delegate* unmanaged[Cdecl]<void*, sbyte*, void> f, void* ctx) { A(e).Event = f; A(e).EventCtx = ctx; }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_agent_set_approver")]
    static void SetApprover(XhwpEditor* e, delegate* unmanaged[Cdecl]<void*, sbyte*, int> f, void* ctx) { A(e).Approver = f; A(e).ApproverCtx = ctx; }

    /// <summary>What the model pushes during its step; the sink lives for that call only.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_agent_sink_event")]
    static void SinkEvent(XhwpAgentSink* sink, sbyte* json)
    {
        if (sink != null && N.J(json) is JsonObject ev) N.Get<List<JsonObject>>(sink).Add(ev);
    }

    [UnmanagedCallersOnly(EntryPoint = "xhwp_agent_suggestions")]
    static sbyte* Suggestions(XhwpEditor* e) => N.Json(new JsonObject { ["suggestions"] = A(e).Suggestions.DeepClone() });

    [UnmanagedCallersOnly(EntryPoint = "xhwp_agent_cancel_handle")]
    static XhwpAgentCancel* CancelHandle(XhwpEditor* e) => (XhwpAgentCancel*)N.Handle(new AgentCancel(A(e)));

    [UnmanagedCallersOnly(EntryPoint = "xhwp_agent_cancel")]
    static void Cancel(XhwpAgentCancel* c) => N.Get<AgentCancel>(c).Agent.Cancelled = true;

    [UnmanagedCallersOnly(EntryPoint = "xhwp_agent_cancel_free")] static void CancelFree(XhwpAgentCancel* c) => N.Free(c);

    /// <summary>"classify": {kind: "ask"} for a question, {kind: "do"} otherwise; other ops have no answer.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xhwp_agent_director")]
    static sbyte* Director(XhwpEditor* e, sbyte* op, sbyte* args)
    {
        if (N.S(op) != "classify") return null;
        var request = ((string?)N.J(args)?["request"] ?? "").Trim().TrimEnd('.', '!', '~', ' ');
        bool ask = request.EndsWith('?') || request.EndsWith('？')
            || new[] { "무엇", "뭐", "어떻게", "왜", "언제", "어디", "누구", "몇", "알려", "설명" }.Any(request.Contains)
            || System.Text.RegularExpressions.Regex.IsMatch(request, @"^(what|how|why|when|where|who|which|is|are|does|do|can)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return N.Json(new JsonObject { ["kind"] = ask ? "ask" : "do" });
    }
}
