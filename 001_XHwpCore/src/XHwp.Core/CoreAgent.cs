namespace XHwp.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using XHwp.Core.Native;

/// <summary>
/// 에이전트 루프. 모델 호출은 아래 델리게이트가 맡는다.
///
/// 호출은 모두 같은 스레드, 이벤트 순서대로 들어온다. 반환 전에 반드시 <c>Stop</c>을
/// 정확히 한 번 호출해야 한다.
/// <code>
/// agent.Model = (req, sink) =&gt; {
///     var r = MyHttp.Post("/v1/messages", req);   // 필요하면 비스트리밍
///     sink.Text(r.Text);
///     foreach (var c in r.ToolCalls) sink.ToolCall(c.Id, c.Name, c.Args);
///     sink.Usage(r.Input, r.Output);
///     sink.Stop(r.Done ? "end_turn" : "tool_use");
/// };
/// agent.RunTurn("결재선 읽어줘");
/// </code>
/// </summary>
public sealed unsafe partial class CoreAgent
{
    /// <summary>
    /// The session this loop is wired to; Detach receives the same editor's pointer when the
    /// session is released.
    /// </summary>
    private readonly CoreEditor _ed;
    /// <summary>
    /// 네이티브 콜백의 컨텍스트로 넘기는 이 인스턴스의 핸들.
    /// </summary>
    private GCHandle _self;

    private XhwpAgentCancel* _cancel;

    /// <summary>턴 하나만큼의 모델 호출. 같은 스레드에서, 끝나기 전에 Stop을 불러야 한다.</summary>
    public Action<JsonObject, Sink>? Model { get; set; }
    /// <summary>이벤트 관찰자.</summary>
    public Action<JsonObject>? Event { get; set; }
    /// <summary>쓰기 승인. null이면 0을 돌려준다.</summary>
    public Func<JsonObject, int>? Approve { get; set; }

    /// <summary>편집 세션에 루프를 붙인다. 콜백은 이 인스턴스의 핸들을 컨텍스트로 받는다.</summary>
    internal CoreAgent(CoreEditor ed)
    {
        _ed = ed;
        // Pins this instance behind a GCHandle so native callbacks can find it. Detach frees the
        // handle; until then the agent stays reachable even if nothing else refers to it.
        _self = GCHandle.Alloc(this);
        // The context is the handle's value, not the object's address. From turns it back into the
        // instance.
        var ctx = (void*)GCHandle.ToIntPtr(_self);
        Xhwp.xhwp_agent_set_model(ed.Ptr, &OnModel, ctx);
        Xhwp.xhwp_agent_set_event_callback(ed.Ptr, &OnEvent, ctx);
        Xhwp.xhwp_agent_set_approver(ed.Ptr, &OnApprove, ctx);
        // The cancel handle is fetched once here. Cancel does nothing when it is null, and Detach
        // frees it and sets it to null.
        _cancel = Xhwp.xhwp_agent_cancel_handle(ed.Ptr);
    }

    // === 콜백 배선(정적) ===

    private static CoreAgent? From(void* ctx) =>
        ctx == null ? null : GCHandle.FromIntPtr((nint)ctx).Target as CoreAgent;

    /// <summary>
    /// Never returns null. A null pointer becomes "{}", and malformed JSON or a non-object result
    /// becomes an empty object, so callbacks always get a JsonObject.
    /// </summary>
    private static JsonObject Parse(sbyte* s)
    {
        try
        {
            return (JsonNode.Parse(Marshal.PtrToStringUTF8((nint)s) ?? "{}") as JsonObject) ?? new JsonObject();
        }
        catch
        {
            return new JsonObject();
        }
    }

    /// <summary>
    /// UnmanagedCallersOnly methods must not let exceptions escape into native code, so each
    /// callback below catches everything.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static int OnModel(void* ctx, sbyte* request, XhwpAgentSink* sink)
    {
        // The sink is built before the try so the catch can report the failure through the same
        // sink.
        var s = new Sink(sink);
        try
        {
            var a = From(ctx);
            if (a?.Model is { } m) m(Parse(request), s);
            else s.Error("AI 제공자가 없습니다.", false, 0);
        }
        catch (Exception e) { s.Error(e.Message, false, 0); } // 루프에 예외가 올라가면 Stop 없이 죽는다
        // Always returns 0. Failures reach the loop only as an error event pushed on the sink.
        return 0;
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static void OnEvent(void* ctx, sbyte* ev)
    {
        try { From(ctx)?.Event?.Invoke(Parse(ev)); }
        catch { /* 관찰자의 예외가 도구 실행을 무너뜨려서는 안 된다 */ }
    }

    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    private static int OnApprove(void* ctx, sbyte* request)
    {
        // With no approver, or an approver that throws, the answer is 0.
        try { return From(ctx)?.Approve?.Invoke(Parse(request)) ?? 0; }
        catch { return 0; }
    }

    // === 외부 메서드 ===

    private static string? Take(sbyte* s)
    {
        // A null pointer returns null and frees nothing. Otherwise the native string is freed even
        // if conversion throws.
        if (s == null) return null;
        try { return Marshal.PtrToStringUTF8((nint)s); }
        finally { Xhwp.xhwp_string_free(s); }
    }

    /// <summary>
    /// The trailing NUL makes the pinned buffer a C string.
    /// </summary>
    private static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s + "\0");

    /// <summary>에이전트 루프 설정.</summary>
    public bool Configure(JsonObject json)
    {
        fixed (byte* p = Utf8(json.ToJsonString()))
            return Xhwp.xhwp_agent_loop_configure(_ed.Ptr, (sbyte*)p) != 0;
    }

    /// <summary>쓰기 정책 설정.</summary>
    public bool Policy(JsonObject json)
    {
        fixed (byte* p = Utf8(json.ToJsonString()))
            return Xhwp.xhwp_agent_configure(_ed.Ptr, (sbyte*)p) != 0;
    }

    /// <summary>턴을 끝까지 돌리고 결과 보고를 돌려준다. 보고가 없으면 status가 error다.</summary>
    public JsonObject RunTurn(string request)
    {
        fixed (byte* p = Utf8(request))
        {
            var s = Take(Xhwp.xhwp_agent_run_turn(_ed.Ptr, (sbyte*)p));
            // A missing report, or one that is not a JSON object, becomes
            // {"status":"error","error":"no report"}.
            return (s != null ? JsonNode.Parse(s) as JsonObject : null)
                ?? new JsonObject { ["status"] = "error", ["error"] = "no report" };
        }
    }

    /// <summary>진행 중인 턴을 취소한다.</summary>
    public void Cancel() { if (_cancel != null) Xhwp.xhwp_agent_cancel(_cancel); }
    public void Reset() => Xhwp.xhwp_agent_loop_reset(_ed.Ptr);
    public JsonObject State()
    {
        var s = Take(Xhwp.xhwp_agent_loop_state_json(_ed.Ptr));
        return (s != null ? JsonNode.Parse(s) as JsonObject : null) ?? new JsonObject();
    }
    public JsonArray Suggestions()
    {
        var s = Take(Xhwp.xhwp_agent_suggestions(_ed.Ptr));
        // DeepClone detaches the array from its parsed parent, because a JsonNode can belong to
        // only one parent.
        return ((s != null ? JsonNode.Parse(s) as JsonObject : null)?["suggestions"] as JsonArray)?.DeepClone() as JsonArray ?? new JsonArray();
    }

    /// <summary>제안 범위의 쓰기 도구 이름. SDK의 카탈로그에서 직접 읽는다.</summary>
    public static List<string> WriteTools()
    {
        var s = Take(Xhwp.xhwp_agent_tools());
        return (s != null ? JsonNode.Parse(s) as JsonArray : null)?
            .OfType<JsonObject>()
            .Where(t => (bool?)t["read_only"] == false && (string?)t["scope"] == "suggest")
            .Select(t => (string?)t["name"] ?? "")
            .Where(n => n.Length > 0)
            .ToList() ?? [];
    }

    // === 에이전트 결정 ===

    /// <summary>사용자가 묻는 것입니까? SDK의 분류기를 쓴다.</summary>
    public static bool AsksQuestion(string request)
    {
        // 분류기 진입점이 없으면 정규식으로 판별한다.
        try
        {
            // Other exceptions from Director propagate. Only a missing entry point, or a reply
            // without "kind", falls through to the regex.
            var r = Director("classify", new JsonObject { ["request"] = request, ["forms"] = true });
            var kind = (string?)r?["kind"];
            if (kind != null) return kind == "ask";
        }
        catch (EntryPointNotFoundException) { }
        // Strips trailing '.', '!', '~' and whitespace first, so "뭐야?!" becomes "뭐야?" and counts
        // as a question.
        var t = System.Text.RegularExpressions.Regex.Replace(request.Trim(), @"[.!~\s]+$", "");
        if (t.EndsWith('?') || t.EndsWith('？')) return true;
        // A request ending in a polite "tell/explain" form also counts as a question, e.g. "설명해
        // 주세요".
        return System.Text.RegularExpressions.Regex.IsMatch(t, @"(알려|설명해|가르쳐)\s?(줘|주세요|줄래|주실래)?요?$");
    }

    /// <summary>편집 세션 없이 SDK의 결정기를 부른다. 답이 없으면 null.</summary>
    public static JsonObject? Director(string op, JsonObject args)
    {
        fixed (byte* o = Utf8(op))
        fixed (byte* a = Utf8(args.ToJsonString()))
        {
            // A null editor pointer makes the call without any editing session.
            var s = Take(Xhwp.xhwp_agent_director(null, (sbyte*)o, (sbyte*)a));
            return s != null ? JsonNode.Parse(s) as JsonObject : null;
        }
    }

    /// <summary>
    /// Callbacks are cleared before the GCHandle is freed. Reversing the order would let native
    /// code call back with a context that no longer resolves.
    /// </summary>
    internal void Detach(XhwpEditor* e)
    {
        Xhwp.xhwp_agent_set_model(e, null, null);
        Xhwp.xhwp_agent_set_event_callback(e, null, null);
        Xhwp.xhwp_agent_set_approver(e, null, null);
        if (_cancel != null)
        {
            Xhwp.xhwp_agent_cancel_free(_cancel);
            _cancel = null;
        }
        // The IsAllocated guard makes a second Detach harmless.
        if (_self.IsAllocated) _self.Free();
    }

    // === 턴 싱크 ===

    /// <summary>모델 턴의 이벤트 싱크. RunTurn 안에서 같은 스레드에서 불러야 한다.</summary>
    public readonly struct Sink
    {
        private readonly XhwpAgentSink* _p;
        internal Sink(XhwpAgentSink* p) => _p = p;

        public void Push(JsonObject e)
        {
            // Every event goes out as one NUL-terminated UTF-8 JSON object.
            fixed (byte* p = Encoding.UTF8.GetBytes(e.ToJsonString() + "\0"))
                Xhwp.xhwp_agent_sink_event(_p, (sbyte*)p);
        }
        public void Text(string text) => Push(new JsonObject { ["type"] = "text", ["text"] = text });
        public void ToolCall(string id, string name, string inputJson) => Push(new JsonObject
        {
            ["type"] = "tool_call", ["id"] = id, ["name"] = name, ["input_json"] = inputJson, ["meta"] = new JsonObject(),
        });
        /// <summary>
        /// Only input and output counts are passed on. The cache and reasoning fields are always 0.
        /// </summary>
        public void Usage(long input, long output) => Push(new JsonObject
        {
            ["type"] = "usage", ["input_tokens"] = input, ["output_tokens"] = output,
            ["cache_read_tokens"] = 0, ["cache_write_tokens"] = 0, ["reasoning_tokens"] = 0,
        });
        public void Stop(string reason) => Push(new JsonObject { ["type"] = "stop", ["reason"] = reason });
        public void Error(string message, bool retryable, int status) => Push(new JsonObject
        {
            ["type"] = "error", ["message"] = message, ["retryable"] = retryable, ["status"] = status,
        });
    }
}
