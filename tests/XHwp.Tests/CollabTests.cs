/*
 * Exercises collaboration sessions, chat channels and deck sessions by moving frames from one
 * peer's outgoing queue straight into another peer's Receive, with no network between them. Each
 * peer is created with its own numeric id. After pumping, the receiver's model text, remote
 * cursors, host delta, chat, threads or presentation bytes should match what the sender did. A
 * disposed session must throw, and colours must be the same for the same name.
 */
using System.Text;
using System.Text.Json.Nodes;
using XHwp.Core;

namespace XHwp.Tests;

/// <summary>The collaboration module through its stand-in.</summary>
public class CollabTests
{
    /// <summary>
    /// Drains a queue by calling next until it returns null or an empty frame, hands each frame to
    /// receive (whose return value is ignored), and returns how many frames were delivered.
    /// </summary>
    static int Pump(Func<byte[]?> next, Func<byte[], long> receive)
    {
        int n = 0;
        while (next() is { Length: > 0 } frame) { receive(frame); n++; }
        return n;
    }

    [Fact]
    public void TwoSessionsConvergeAndTheModelOpensInTheEditor()
    {
        Assert.True(CoreCollab.Available);
        Assert.True(CoreCollab.DeckAvailable);
        using var a = CoreCollabSession.Create(1, out var error)!;
        using var b = CoreCollabSession.Create(2, out _)!;
        Assert.Null(error);
        // Both peers must start from the same two lines, one imported as plain text and one as a
        // document, before Start is called.
        a.ImportText("첫 줄\n둘째 줄");
        b.Import(EngineTests.Text("첫 줄", "둘째 줄"));
        a.Start(); b.Start();
        a.SetUserJson("""{"name":"가"}""");
        // Replaces the span 0..1, the first character "첫", with "새"; the cursor (1, 2) and the
        // user JSON travel too.
        a.HostEdit(0, 1, "새");
        a.SetCursor(1, 2);
        // The name, edit and cursor set on a reach b as exactly three frames.
        Assert.Equal(3, Pump(a.NextOutgoing, f => b.Receive(f)));

        Assert.Equal("새 줄\n둘째 줄", (string)JsonNode.Parse(b.ModelJson())!["text"]!);
        var cursor = JsonNode.Parse(b.RemoteCursorsJson())!.AsArray().Single()!;
        Assert.Equal((1, 2, "가"), ((int)cursor["anchor"]!, (int)cursor["head"]!, (string)cursor["user"]!["name"]!));
        // The receiver's HostDelta reports the inserted text "새" and the span 0 to 1 it replaced.
        Assert.Equal("새", b.HostDelta(out var s, out var e));
        Assert.Equal((0u, 1u), (s, e));

        using var fonts = new CoreFonts();
        // The receiver's model opens in an editor as a document whose paragraph 1 is the unchanged
        // second line.
        using var ed = CoreEditor.Open(b.HostModelHwpx(), fonts);
        Assert.Equal("둘째 줄", ed.ParagraphText(Pos.Body(1, 0)));
    }

    [Fact]
    public void ChannelsTradeChatAndThreads()
    {
        using var a = CoreCollabChannel.Create(1)!;
        using var b = CoreCollabChannel.Create(2)!;
        a.ChatPush("""{"text":"안녕"}""");
        a.ThreadPut("""{"id":7,"title":"첫"}""");
        // A second put with the same id 7 replaces the first, so the receiver sees a single
        // thread, titled "고친".
        a.ThreadPut("""{"id":7,"title":"고친"}""");
        Pump(a.NextOutgoing, f => b.Receive(f));
        Assert.Equal("안녕", (string)JsonNode.Parse(b.ChatListJson())![0]!["text"]!);
        Assert.Equal("고친", (string)JsonNode.Parse(b.ThreadsJson())!.AsArray().Single()!["title"]!);
    }

    [Fact]
    public void DeckSessionsShareCommittedBytes()
    {
        using var a = CoreDeckSession.Create(1, out _)!;
        using var b = CoreDeckSession.Create(2, out _)!;
        // Seeding alone gives b no remote change. Only the commit, once pumped across, sets
        // HasRemoteChanges and replaces b's bytes with "v2".
        a.SeedPptx("v1"u8);
        Assert.False(b.HasRemoteChanges);
        a.CommitPptx("v2"u8);
        Pump(a.NextOutgoing, f => b.Receive(f));
        Assert.True(b.HasRemoteChanges);
        Assert.Equal("v2", Encoding.UTF8.GetString(b.PresentationPptx()));
    }

    [Fact]
    public void DisposedSessionThrowsAndColoursAreStable()
    {
        var s = CoreCollabSession.Create(3, out _)!;
        s.Dispose();
        Assert.Throws<ObjectDisposedException>(() => s.ModelJson());
        // ColorFor gives the same result for the same name, and the result starts with "#".
        Assert.Equal(CoreCollab.ColorFor("kim"), CoreCollab.ColorFor("kim"));
        Assert.StartsWith("#", CoreCollab.ColorFor("lee"));
    }
}
