// A plain stand-in for the xhwp_collab collaboration module: the xc_* and xd_* that XHwp.Core calls.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace CollabStub;

static unsafe class Exports
{
    static readonly string[] Palette = ["#2f80ed", "#eb5757", "#27ae60", "#f2994a", "#9b51e0", "#56ccf2", "#d4a017", "#e84393"];

    static Session S(nint h) => N.Get<Session>(h);
    static Channel C(nint h) => N.Get<Channel>(h);
    static Deck D(nint h) => N.Get<Deck>(h);

    [UnmanagedCallersOnly(EntryPoint = "xc_string_free")] static void StringFree(sbyte* p) => NativeMemory.Free(p);
    [UnmanagedCallersOnly(EntryPoint = "xc_bytes_free")] static void BytesFree(byte* p, nuint len) => NativeMemory.Free(p);

    /// <summary>The same colour for the same id: FNV-1a of its UTF-8 into a small palette.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xc_color_for")]
    static sbyte* ColorFor(sbyte* userId)
    {
        uint h = 2166136261;
        foreach (var b in Encoding.UTF8.GetBytes(N.S(userId))) h = (h ^ b) * 16777619;
        return N.Str(Palette[h % Palette.Length]);
    }

    static byte* Next(Peer p, nuint* len) => N.Bytes(p.Outgoing.Count > 0 ? p.Outgoing.Dequeue() : null, len);

    // ---- sessions ----

    [UnmanagedCallersOnly(EntryPoint = "xc_session_new")] static nint SessionNew(ulong client) => N.Handle(new Session(client));
    [UnmanagedCallersOnly(EntryPoint = "xc_session_free")] static void SessionFree(nint s) => N.Free(s);

    static int Seed(Session s, string text) { s.Text = s.Host = text.Replace("\r\n", "\n").TrimEnd('\n'); s.Version++; return 1; }

    /// <summary>Imports a document in the engine stand-in's plain form: UTF-8 text, a paragraph per line.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xc_session_import")]
    static int Import(nint s, byte* data, nuint len)
    {
        try { return Seed(S(s), new UTF8Encoding(false, true).GetString(data, checked((int)len))); }
        catch (DecoderFallbackException) { return 0; }
    }

    [UnmanagedCallersOnly(EntryPoint = "xc_session_import_text")] static int ImportText(nint s, sbyte* text) => Seed(S(s), N.S(text));

    [UnmanagedCallersOnly(EntryPoint = "xc_session_start")]
    static void Start(nint s) { S(s).Started = true; if (S(s).User is { } u) S(s).Send("user", new() { ["user"] = u.DeepClone() }); }

    [UnmanagedCallersOnly(EntryPoint = "xc_session_receive")]
    static long Receive(nint s, byte* data, nuint len) => N.Frame(data, len) is { } f && S(s).Receive(f) ? 1 : 0;

    [UnmanagedCallersOnly(EntryPoint = "xc_session_next_outgoing")] static byte* NextOutgoing(nint s, nuint* len) => Next(S(s), len);

    [UnmanagedCallersOnly(EntryPoint = "xc_session_host_reset")]
    static sbyte* HostReset(nint s) { S(s).Host = S(s).Text; return N.Str(S(s).Text); }

    [UnmanagedCallersOnly(EntryPoint = "xc_session_host_set")] static void HostSet(nint s, sbyte* text) => S(s).Host = N.S(text);

    /// <summary>What changed since the host last synced: the new text of the range [start, end) of the host's text.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xc_session_host_delta")]
    static sbyte* HostDelta(nint s, uint* start, uint* end)
    {
        var (a, b) = (S(s).Host, S(s).Text);
        if (a == b) { *start = *end = 0; return null; }
        int p = 0;
        while (p < a.Length && p < b.Length && a[p] == b[p]) p++;
        int q = 0;
        while (q < a.Length - p && q < b.Length - p && a[^(q + 1)] == b[^(q + 1)]) q++;
        *start = (uint)p; *end = (uint)(a.Length - q);
        S(s).Host = b;
        return N.Str(b[p..(b.Length - q)]);
    }

    [UnmanagedCallersOnly(EntryPoint = "xc_session_host_edit")]
    static int HostEdit(nint s, uint start, uint end, sbyte* text)
    {
        var ss = S(s);
        if (end < start || end > ss.Text.Length) return 0;
        var t = N.S(text);
        ss.Edit((int)start, (int)end, t);
        ss.Host = ss.Text;
        ss.Send("edit", new() { ["start"] = start, ["end"] = end, ["text"] = t, ["version"] = ss.Version });
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xc_session_set_cursor")]
    static void SetCursor(nint s, uint anchor, uint head) => S(s).Send("cursor", new() { ["anchor"] = anchor, ["head"] = head });

    [UnmanagedCallersOnly(EntryPoint = "xc_session_remote_cursors")]
    static sbyte* RemoteCursors(nint s) => N.Str(new JsonArray(S(s).Others.Values.Where(o => o["head"] != null).Select(o => (JsonNode)new JsonObject
    {
        ["client"] = o["client"]?.DeepClone(), ["anchor"] = o["anchor"]?.DeepClone(), ["head"] = o["head"]?.DeepClone(), ["user"] = o["user"]?.DeepClone(),
    }).ToArray()).ToJsonString());

    [UnmanagedCallersOnly(EntryPoint = "xc_session_set_user_json")]
    static void SetUserJson(nint s, sbyte* json) { S(s).User = N.J(json); S(s).Send("user", new() { ["user"] = S(s).User?.DeepClone() }); }

    [UnmanagedCallersOnly(EntryPoint = "xc_session_set_state")]
    static void SetState(nint s, sbyte* state) => S(s).Send("state", new() { ["state"] = N.S(state) });

    [UnmanagedCallersOnly(EntryPoint = "xc_session_participants")] static sbyte* Participants(nint s) => N.Str(S(s).Participants().ToJsonString());

    [UnmanagedCallersOnly(EntryPoint = "xc_session_status")]
    static sbyte* Status(nint s) => N.Str(new JsonObject
    {
        ["client"] = S(s).Client, ["started"] = S(s).Started, ["pending"] = S(s).Outgoing.Count, ["version"] = S(s).Version, ["revision"] = S(s).Revision,
    }.ToJsonString());

    [UnmanagedCallersOnly(EntryPoint = "xc_session_snapshot_done")] static void SnapshotDone(nint s, sbyte* rev) => S(s).Revision = N.S(rev);

    [UnmanagedCallersOnly(EntryPoint = "xc_session_model_json")]
    static sbyte* ModelJson(nint s) => N.Str(new JsonObject { ["text"] = S(s).Text, ["version"] = S(s).Version }.ToJsonString());

    /// <summary>The text as a document in the engine stand-in's plain form.</summary>
    [UnmanagedCallersOnly(EntryPoint = "xc_session_host_model_hwpx")]
    static byte* HostModelHwpx(nint s, nuint* len) => N.Bytes(Encoding.UTF8.GetBytes(S(s).Text + "\n"), len);

    [UnmanagedCallersOnly(EntryPoint = "xc_session_take_node_ops_json")]
    static sbyte* TakeNodeOps(nint s)
    {
        var json = S(s).NodeOps.ToJsonString();
        S(s).NodeOps.Clear();
        return N.Str(json);
    }

    [UnmanagedCallersOnly(EntryPoint = "xc_session_apply_node_ops_json")]
    static int ApplyNodeOps(nint s, sbyte* ops)
    {
        if (N.J(ops) is not JsonArray a) return 0;
        if (a.Count > 0) S(s).Send("ops", new() { ["ops"] = a.DeepClone() });
        return a.Count;
    }

    // ---- channels ----

    [UnmanagedCallersOnly(EntryPoint = "xc_channel_new")] static nint ChannelNew(ulong client) => N.Handle(new Channel(client));
    [UnmanagedCallersOnly(EntryPoint = "xc_channel_free")] static void ChannelFree(nint c) => N.Free(c);

    [UnmanagedCallersOnly(EntryPoint = "xc_channel_receive")]
    static long ChannelReceive(nint c, byte* data, nuint len) => N.Frame(data, len) is { } f && C(c).Receive(f) ? 1 : 0;

    [UnmanagedCallersOnly(EntryPoint = "xc_channel_next_outgoing")] static byte* ChannelNext(nint c, nuint* len) => Next(C(c), len);

    [UnmanagedCallersOnly(EntryPoint = "xc_channel_status")]
    static sbyte* ChannelStatus(nint c) => N.Str(new JsonObject
    {
        ["client"] = C(c).Client, ["pending"] = C(c).Outgoing.Count, ["chats"] = C(c).Chat.Count, ["threads"] = C(c).Threads.Count,
    }.ToJsonString());

    [UnmanagedCallersOnly(EntryPoint = "xc_channel_chat_push")]
    static void ChatPush(nint c, sbyte* msg)
    {
        if (N.J(msg) is not { } m) return;
        C(c).Send("chat", new() { ["msg"] = m, ["time"] = C(c).AddChat(m) });
    }

    [UnmanagedCallersOnly(EntryPoint = "xc_channel_chat_list")]
    static sbyte* ChatList(nint c) => N.Str(new JsonArray(C(c).Chat.Values.Select(m => m?.DeepClone()).ToArray()).ToJsonString());

    [UnmanagedCallersOnly(EntryPoint = "xc_channel_thread_put")]
    static int ThreadPut(nint c, sbyte* thread)
    {
        if (N.J(thread) is not JsonObject t) return 0;
        C(c).PutThread(t);
        C(c).Send("thread", new() { ["thread"] = t });
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xc_channel_threads")] static sbyte* Threads(nint c) => N.Str(C(c).Threads.ToJsonString());

    // ---- deck sessions ----

    [UnmanagedCallersOnly(EntryPoint = "xd_session_new")] static nint DeckNew(ulong client) => N.Handle(new Deck(client));
    [UnmanagedCallersOnly(EntryPoint = "xd_session_free")] static void DeckFree(nint s) => N.Free(s);
    [UnmanagedCallersOnly(EntryPoint = "xd_session_start")] static void DeckStart(nint s) => D(s).Started = true;

    [UnmanagedCallersOnly(EntryPoint = "xd_session_receive")]
    static int DeckReceive(nint s, byte* data, nuint len) => N.Frame(data, len) is { } f && D(s).Receive(f) ? 1 : 0;

    [UnmanagedCallersOnly(EntryPoint = "xd_session_next_outgoing")] static byte* DeckNext(nint s, nuint* len) => Next(D(s), len);

    [UnmanagedCallersOnly(EntryPoint = "xd_session_seed_pptx")]
    static int SeedPptx(nint s, byte* data, nuint len) { D(s).Pptx = new ReadOnlySpan<byte>(data, checked((int)len)).ToArray(); return 1; }

    [UnmanagedCallersOnly(EntryPoint = "xd_session_commit_pptx")]
    static int CommitPptx(nint s, byte* data, nuint len)
    {
        var d = D(s);
        d.Pptx = new ReadOnlySpan<byte>(data, checked((int)len)).ToArray();
        d.Remote = false;
        d.Send("pptx", new() { ["data"] = Convert.ToBase64String(d.Pptx) });
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xd_session_has_remote_changes")] static byte HasRemote(nint s) => D(s).Remote ? (byte)1 : (byte)0;
    [UnmanagedCallersOnly(EntryPoint = "xd_session_presentation_pptx")] static byte* Presentation(nint s, nuint* len) => N.Bytes(D(s).Pptx, len);
    [UnmanagedCallersOnly(EntryPoint = "xd_session_snapshot_pptx")] static byte* Snapshot(nint s, nuint* len) => N.Bytes(D(s).Pptx, len);
    [UnmanagedCallersOnly(EntryPoint = "xd_session_snapshot_done")] static void DeckSnapshotDone(nint s, sbyte* rev) => D(s).Revision = N.S(rev);

    [UnmanagedCallersOnly(EntryPoint = "xd_session_set_user_json")]
    static int DeckSetUser(nint s, sbyte* json)
    {
        if (N.J(json) is not { } u) return 0;
        D(s).User = u;
        D(s).Send("user", new() { ["user"] = u.DeepClone() });
        return 1;
    }

    [UnmanagedCallersOnly(EntryPoint = "xd_session_set_selection")]
    static void DeckSetSelection(nint s, uint slide, uint* shapes, nuint n)
    {
        var sel = new JsonObject { ["slide"] = slide, ["shapes"] = new JsonArray(new ReadOnlySpan<uint>(shapes, checked((int)n)).ToArray().Select(x => (JsonNode)x).ToArray()) };
        D(s).Selection = sel;
        D(s).Send("selection", new() { ["selection"] = sel.DeepClone() });
    }

    [UnmanagedCallersOnly(EntryPoint = "xd_session_state_json")]
    static sbyte* DeckState(nint s) => N.Str(new JsonObject
    {
        ["client"] = D(s).Client, ["started"] = D(s).Started, ["pending"] = D(s).Outgoing.Count, ["revision"] = D(s).Revision,
        ["selection"] = D(s).Selection?.DeepClone(), ["participants"] = D(s).Participants(),
    }.ToJsonString());
}
