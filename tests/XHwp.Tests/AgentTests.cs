/*
 * Drives the editor's agent loop with scripted model delegates and checks the report that RunTurn
 * returns. Each delegate looks at the last message of the request. If that message is not a tool
 * result, it asks for a tool and stops with "tool_use". Once a tool result is back, it answers and
 * stops with "end_turn". So a turn that uses one tool takes two steps. Every test opens an editor,
 * takes its AgentLoop, sets Model and, where needed, Approve or Event, and then runs a turn.
 */
using System.Text.Json.Nodes;
using XHwp.Core;

namespace XHwp.Tests;

/// <summary>The agent loop through the engine stand-in.</summary>
public class AgentTests
{
    /// <summary>
    /// True only when the last message in the request has role "tool", meaning the previous step's
    /// tool call has been answered; the delegates use it to tell their first step from their
    /// second.
    /// </summary>
    static bool HasToolResult(JsonObject request) =>
        (string?)request["messages"]!.AsArray().Last()!["role"] == "tool";

    [Fact]
    public void ModelReadsTheDocumentAndAnswers()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("결재선: 김 과장"), fonts);
        var agent = ed.AgentLoop;
        var events = new List<JsonObject>();
        agent.Event = events.Add;
        agent.Model = (req, sink) =>
        {
            // First step: ask for read_document with an empty argument object and stop, so the
            // loop runs the tool and calls the model again.
            if (!HasToolResult(req)) { sink.ToolCall("c1", "read_document", "{}"); sink.Stop("tool_use"); return; }
            // Second step: the output of read_document is the content of the last message with
            // role "tool", so the document text arrives here.
            var doc = (string)req["messages"]!.AsArray().Last(m => (string?)m!["role"] == "tool")!["content"]!;
            sink.Text("문서: " + doc);
            sink.Usage(10, 5);
            sink.Stop("end_turn");
        };
        var report = agent.RunTurn("결재선 읽어줘");
        // Steps is 2, one for the tool call and one for the answer, and the text is "문서: "
        // followed by the document's single paragraph.
        Assert.Equal(("done", "문서: 결재선: 김 과장", 2), ((string)report["status"]!, (string)report["text"]!, (int)report["steps"]!));
        Assert.Contains(events, e => (string?)e["type"] == "tool_result" && ((string)e["output"]!).Contains("김 과장"));
        Assert.Equal("done", (string)agent.State()["status"]!);
    }

    /// <summary>
    /// Model for the approval test: on the first step it requests insert_text with " 추가", and once
    /// a tool result exists it ends the turn with "끝".
    /// </summary>
    static void Writer(JsonObject req, CoreAgent.Sink sink)
    {
        if (HasToolResult(req)) { sink.Text("끝"); sink.Stop("end_turn"); return; }
        sink.ToolCall("w1", "insert_text", """{"text":" 추가"}""");
        sink.Stop("tool_use");
    }

    [Fact]
    public void WriteWaitsForApproval()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Open(EngineTests.Text("본문"), fonts);
        var agent = ed.AgentLoop;
        agent.Model = Writer;
        // Approve returning 0 withholds the write: the turn still ends "done", the paragraph stays
        // "본문", and the call is kept as exactly one suggestion.
        agent.Approve = _ => 0;
        Assert.Equal("done", (string)agent.RunTurn("덧붙여")["status"]!);
        Assert.Equal("본문", ed.ParagraphText(Pos.Body(0, 0)));
        Assert.Equal("insert_text", (string)agent.Suggestions().Single()!["tool"]!);

        // Approve returning 1 lets the same insert_text run, so the paragraph becomes "본문 추가".
        agent.Approve = _ => 1;
        agent.RunTurn("덧붙여");
        Assert.Equal("본문 추가", ed.ParagraphText(Pos.Body(0, 0)));
        // Policy accepts "deny" for writes and rejects the unknown value "maybe" by returning
        // false.
        Assert.True(agent.Policy(new JsonObject { ["write"] = "deny" }));
        Assert.False(agent.Policy(new JsonObject { ["write"] = "maybe" }));
    }

    [Fact]
    public void ModelErrorsAndCancelEndTheTurn()
    {
        using var fonts = new CoreFonts();
        using var ed = CoreEditor.Blank(fonts);
        var agent = ed.AgentLoop;
        // With no Model set, the turn ends at once with status "error" and a fixed message.
        var none = agent.RunTurn("안녕");
        Assert.Equal(("error", "AI 제공자가 없습니다."), ((string)none["status"]!, (string)none["error"]!));

        // An exception thrown by the model delegate becomes the report's error text.
        agent.Model = (_, _) => throw new InvalidOperationException("망가짐");
        Assert.Equal("망가짐", (string)agent.RunTurn("안녕")["error"]!);

        // Cancel is called during the first model step, so the report is "cancelled" with steps 1
        // even though that step asked for a tool.
        agent.Model = (_, sink) => { agent.Cancel(); sink.ToolCall("r", "read_document", "{}"); sink.Stop("tool_use"); };
        var cancelled = agent.RunTurn("읽어");
        Assert.Equal(("cancelled", 1), ((string)cancelled["status"]!, (int)cancelled["steps"]!));
        // Reset empties the conversation, which brings the message count in State back to 0.
        agent.Reset();
        Assert.Equal(0, (int)agent.State()["messages"]!);
    }

    [Fact]
    public void CatalogAndClassifier()
    {
        // insert_text is the only write tool. AsksQuestion accepts a Korean question with a
        // question mark and an English one without it, and rejects an instruction.
        Assert.Equal(["insert_text"], CoreAgent.WriteTools());
        Assert.True(CoreAgent.AsksQuestion("이 문서의 결재선은 누구야?"));
        Assert.True(CoreAgent.AsksQuestion("What is this about"));
        Assert.False(CoreAgent.AsksQuestion("표를 두 줄 더 넣어"));
    }
}
