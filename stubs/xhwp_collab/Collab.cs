// A plain stand-in for the xhwp_collab collaboration module: not the module, only the least that
// lets XHwp.Core's collaboration run here. Frames are JSON bytes {from, kind, …}; a session that
// receives another's frames applies them in order, so two sessions that trade frames converge.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace CollabStub;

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

    public static byte* Bytes(byte[]? b, nuint* len)
    {
        if (b == null) { *len = 0; return null; }
        var p = (byte*)NativeMemory.Alloc((nuint)Math.Max(1, b.Length));
        b.CopyTo(new Span<byte>(p, b.Length));
        *len = (nuint)b.Length;
        return p;
    }

    public static string S(sbyte* p) => p == null ? "" : Marshal.PtrToStringUTF8((nint)p) ?? "";
    public static JsonNode? J(sbyte* p) { try { return JsonNode.Parse(S(p)); } catch (System.Text.Json.JsonException) { return null; } }
    public static JsonObject? Frame(byte* p, nuint len)
    {
        try { return JsonNode.Parse(new ReadOnlySpan<byte>(p, checked((int)len))) as JsonObject; }
        catch (System.Text.Json.JsonException) { return null; }
    }
    public static nint Handle(object o) => GCHandle.ToIntPtr(GCHandle.Alloc(o));
    public static T Get<T>(nint h) where T : class => (T)GCHandle.FromIntPtr(h).Target!;
    public static void Free(nint h) { if (h != 0) GCHandle.FromIntPtr(h).Free(); }
}

/// <summary>What every peer has: a client id, a queue of outgoing frames, its own user and the others'.</summary>
abstract class Peer(ulong client)
{
    public readonly ulong Client = client;
    public bool Started;
    public readonly Queue<byte[]> Outgoing = new();
    public JsonNode? User;
    public readonly SortedDictionary<ulong, JsonObject> Others = [];

    public void Send(string kind, JsonObject body)
    {
        body["from"] = Client;
        body["kind"] = kind;
        Outgoing.Enqueue(Encoding.UTF8.GetBytes(body.ToJsonString()));
    }

    public JsonObject Other(JsonObject f) =>
        Others.TryGetValue(f["from"]?.GetValue<ulong>() ?? 0, out var o) ? o
        : Others[f["from"]?.GetValue<ulong>() ?? 0] = new JsonObject { ["client"] = f["from"]?.DeepClone() };

    /// <summary>Applies one frame; false for a frame it does not know.</summary>
    public bool Receive(JsonObject f)
    {
        if ((f["from"]?.GetValue<ulong>() ?? 0) == Client) return false;
        switch ((string?)f["kind"])
        {
            case "user": Other(f)["user"] = f["user"]?.DeepClone(); return true;
            case "state": Other(f)["state"] = f["state"]?.DeepClone(); return true;
            default: return Apply(f);
        }
    }

    protected abstract bool Apply(JsonObject f);

    public JsonArray Participants() => new(Others.Values.Select(o => (JsonNode)new JsonObject
    {
        ["client"] = o["client"]?.DeepClone(), ["user"] = o["user"]?.DeepClone(), ["state"] = o["state"]?.DeepClone(),
    }).ToArray());
}

/// <summary>A session holds one text.</summary>
sealed class Session(ulong client) : Peer(client)
{
    public string Text = "", Host = "";
    public long Version;
    public string? Revision;
    public readonly JsonArray NodeOps = [];

    public void Edit(int start, int end, string text)
    {
        Text = Text[..start] + text + Text[end..];
        Version++;
    }

    protected override bool Apply(JsonObject f)
    {
        switch ((string?)f["kind"])
        {
            case "edit":
                int s = (int)f["start"]!, e = (int)f["end"]!;
                if (s < 0 || e < s || e > Text.Length) return false;
                Edit(s, e, (string?)f["text"] ?? "");
                return true;
            case "cursor":
                Other(f)["anchor"] = f["anchor"]?.DeepClone(); Other(f)["head"] = f["head"]?.DeepClone();
                return true;
            case "ops":
                foreach (var op in f["ops"]?.AsArray() ?? []) NodeOps.Add(op?.DeepClone());
                return true;
        }
        return false;
    }
}

/// <summary>A channel carries chat messages and threads. Chat messages stand in one order on every
/// peer: by their Lamport time, then their sender.</summary>
sealed class Channel(ulong client) : Peer(client)
{
    public readonly SortedList<(long Time, ulong From), JsonNode?> Chat = [];
    public readonly JsonArray Threads = [];
    long _clock;

    /// <summary>Adds a message of this peer's at the next time, and answers that time.</summary>
    public long AddChat(JsonNode msg) { Chat[(++_clock, Client)] = msg.DeepClone(); return _clock; }

    public void PutThread(JsonNode thread)
    {
        var id = thread["id"]?.ToJsonString();
        var at = Threads.Select((t, i) => (t, i)).FirstOrDefault(x => x.t?["id"]?.ToJsonString() == id && id != null, (null, -1)).Item2;
        if (at >= 0) Threads[at] = thread.DeepClone(); else Threads.Add(thread.DeepClone());
    }

    protected override bool Apply(JsonObject f)
    {
        switch ((string?)f["kind"])
        {
            case "chat":
                long time = (long?)f["time"] ?? 0;
                _clock = Math.Max(_clock, time);
                Chat[(time, (ulong?)f["from"] ?? 0)] = f["msg"]?.DeepClone();
                return true;
            case "thread" when f["thread"] is JsonObject t: PutThread(t); return true;
        }
        return false;
    }
}

/// <summary>A deck session holds presentation bytes.</summary>
sealed class Deck(ulong client) : Peer(client)
{
    public byte[] Pptx = [];
    public bool Remote;
    public string? Revision;
    public JsonObject? Selection;

    protected override bool Apply(JsonObject f)
    {
        switch ((string?)f["kind"])
        {
            case "pptx": Pptx = Convert.FromBase64String((string?)f["data"] ?? ""); Remote = true; return true;
            case "selection": Other(f)["selection"] = f["selection"]?.DeepClone(); return true;
        }
        return false;
    }
}
