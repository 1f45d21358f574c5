// A plain stand-in for the xhwp engine: the editor session on the plain document model.
using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwpStub;

sealed partial class Editor
{
    public Doc Doc;
    public readonly Fonts Fonts;
    public ulong Generation;
    public bool ReadOnly;
    public string? Password;
    public (XhwpPos At, string Text)? Composition;
    readonly Stack<(Doc Doc, XhwpPos Caret, ReviewState Review)> _undo = new(), _redo = new();
    string? _lastKind;
    bool _runOpen;
    int _group;
    readonly HashSet<uint> _changedPages = [];
    public readonly JsonObject View = [];

    public Editor(Doc doc, Fonts fonts) { Doc = doc; Fonts = fonts; }

    public int UndoDepth => _undo.Count;

    /// <summary>Runs one change of the document: one undo step, unless it continues a typing run or
    /// lies inside a group; raises the generation and notes the changed pages and live ops. A change
    /// that answers null was refused and changed nothing: it is no step.</summary>
    public T Mutate<T>(string kind, XhwpPos at, Func<T> change)
    {
        var (before, review) = (Doc.Clone(), Kept());
        bool merge = _group > 0 || (kind == "type" && _lastKind == "type" && _runOpen);
        var result = change();
        if (result is null) return result;
        if (!merge) { _undo.Push((before, at, review)); _redo.Clear(); }
        _lastKind = kind; _runOpen = kind == "type";
        Committed(before);
        return result;
    }

    void Committed(Doc before)
    {
        Generation++;
        int first = Enumerable.Range(0, Math.Min(before.Body.Count, Doc.Body.Count)).FirstOrDefault(i => before.Body[i] != Doc.Body[i], Math.Min(before.Body.Count, Doc.Body.Count));
        int from = first < Doc.Body.Count ? Doc.LineAt((uint)first, 0).Page : Doc.PageCount - 1;
        for (int p = from; p < Math.Max(Doc.PageCount, before.PageCount); p++) _changedPages.Add((uint)p);
        OnCommitted(before);
    }

    partial void OnCommitted(Doc before);

    public void EndTypingRun() => _runOpen = false;
    public void BeginGroup() { if (_group++ == 0) { _undo.Push((Doc.Clone(), default, Kept())); _redo.Clear(); _lastKind = "group"; } }
    public void EndGroup() { if (_group > 0) _group--; }

    public bool Undo(out XhwpPos caret) => Step(_undo, _redo, out caret);
    public bool Redo(out XhwpPos caret) => Step(_redo, _undo, out caret);

    bool Step(Stack<(Doc, XhwpPos, ReviewState)> from, Stack<(Doc, XhwpPos, ReviewState)> to, out XhwpPos caret)
    {
        caret = default;
        if (from.Count == 0) return false;
        var (doc, at, review) = from.Pop();
        to.Push((Doc, at, Kept()));
        var before = Doc;
        Doc = doc;
        Restore(review);
        _lastKind = null;
        Committed(before);
        caret = Clamp(at);
        return true;
    }

    public uint[] TakeChangedPages() { var a = _changedPages.Order().ToArray(); _changedPages.Clear(); return a; }

    public XhwpPos Clamp(XhwpPos p)
    {
        if (Doc.ListOf(p) is not { } l) { p = default; l = Doc.Body; }
        p.para = Math.Min(p.para, (uint)l.Count - 1);
        p.off = Math.Min(p.off, (uint)l[(int)p.para].Length);
        return p;
    }

    static bool Before(in XhwpPos a, in XhwpPos b) => a.para < b.para || (a.para == b.para && a.off < b.off);

    /// <summary>Replaces a range of one paragraph list with text (a newline splits the paragraph) and
    /// answers the end of the text; null when the two ends are not in the same list.</summary>
    public XhwpPos? Replace(XhwpPos a, XhwpPos b, string text)
    {
        if (Before(b, a)) (a, b) = (b, a);
        if (Doc.ListOf(a) is not { } list || !ReferenceEquals(list, Doc.ListOf(b))) return null;
        a = Clamp(a); b = Clamp(b);
        var parts = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        var prefix = list[(int)a.para][..(int)a.off];
        var suffix = list[(int)b.para][(int)b.off..];
        var fresh = parts.Select((s, i) => (i == 0 ? prefix : "") + s + (i == parts.Length - 1 ? suffix : "")).ToList();
        var end = a;
        end.para = a.para + (uint)parts.Length - 1;
        end.off = (uint)(parts.Length == 1 ? a.off + parts[0].Length : parts[^1].Length);
        if (ReferenceEquals(list, Doc.Body)) Moving(a, b, end);
        list.RemoveRange((int)a.para, (int)(b.para - a.para) + 1);
        list.InsertRange((int)a.para, fresh);
        return end;
    }

    partial void Moving(XhwpPos a, XhwpPos b, XhwpPos end);

    // ---- input through a context ----

    public static JsonObject Result(bool ok, bool changed, XhwpPos? at = null, string? message = null, JsonNode? data = null)
    {
        var o = new JsonObject { ["ok"] = ok, ["changed"] = changed };
        if (at is { } p) o["ctx"] = new JsonObject { ["anchor"] = N.Json(p), ["caret"] = N.Json(p), ["upstream"] = false };
        if (data != null) o["data"] = data;
        if (message != null) o["message"] = message;
        return o;
    }

    static JsonObject ReadOnlyAnswer => Result(false, false, message: "읽기 전용 문서입니다.");

    public JsonObject Type(JsonNode? ctx, string text)
    {
        if (ReadOnly) return ReadOnlyAnswer;
        var (a, c) = (N.Pos(ctx?["anchor"] ?? ctx?["caret"]), N.Pos(ctx?["caret"]));
        return Typed(Mutate("type", Before(a, c) ? a : c, () => TypedReplace(a, c, text) is { } typed ? Corrected(typed, text) : (XhwpPos?)null));
    }

    /// <summary>The answer to typing or deleting: where it ends, or null when the two ends lie in different lists.</summary>
    static JsonObject Typed(XhwpPos? end) =>
        end is { } e ? Result(true, true, e) : Result(false, false, message: "선택 범위가 한 목록 안에 있지 않습니다.");

    public JsonObject Delete(JsonNode? ctx, bool forward)
    {
        if (ReadOnly) return ReadOnlyAnswer;
        var (a, c) = (Clamp(N.Pos(ctx?["anchor"] ?? ctx?["caret"])), Clamp(N.Pos(ctx?["caret"])));
        if (a.para == c.para && a.off == c.off && a.depth == c.depth)
        {
            var list = Doc.ListOf(c)!;
            if (forward)
            {
                if (c.off < list[(int)c.para].Length) c.off++;
                else if (c.para + 1 < list.Count) { c.para++; c.off = 0; }
                else return Result(true, false, a);
            }
            else
            {
                if (a.off > 0) a.off--;
                else if (a.para > 0) { a.para--; a.off = (uint)list[(int)a.para].Length; }
                else return Result(true, false, a);
            }
        }
        var start = Before(a, c) ? a : c;
        return Typed(Mutate("delete", start, () => TypedReplace(a, c, "")));
    }

    /// <summary>Quick-correct: a space or line end typed right after a word that is a key of the table
    /// replaces the word with its value. Answers where the typing ends then.</summary>
    XhwpPos Corrected(XhwpPos end, string typed)
    {
        if (typed.Length == 0 || typed[^1] is not (' ' or '\n' or '\r')) return end;
        var at = end;
        if (typed[^1] == ' ') at.off--;
        else { at.para--; at.off = (uint)Doc.Text(at)!.Length; }
        var text = Doc.Text(at)!;
        int s = (int)at.off;
        while (s > 0 && !char.IsWhiteSpace(text[s - 1])) s--;
        string? value;
        lock (Lang.Gate) Lang.QuickCorrect.TryGetValue(text[s..(int)at.off], out value);
        if (value == null) return end;
        TypedReplace(at with { off = (uint)s }, at, value);
        if (end.para == at.para) end.off = (uint)(end.off + value.Length - (at.off - s));
        return end;
    }

    /// <summary>A replace made by typing or deleting (tracked when tracking is on).</summary>
    XhwpPos? TypedReplace(XhwpPos a, XhwpPos b, string text)
    {
        if (Before(b, a)) (a, b) = (b, a);
        var removed = RangeText(a, b);
        var end = Replace(a, b, text);
        if (end is { } e) Track(a, e, text, removed);
        return end;
    }

    partial void Track(XhwpPos a, XhwpPos end, string inserted, string removed);

    public string RangeText(XhwpPos a, XhwpPos b)
    {
        if (Before(b, a)) (a, b) = (b, a);
        if (Doc.ListOf(a) is not { } list) return "";
        a = Clamp(a); b = Clamp(b);
        if (a.para == b.para) return list[(int)a.para][(int)a.off..(int)b.off];
        var parts = new List<string> { list[(int)a.para][(int)a.off..] };
        for (uint i = a.para + 1; i < b.para; i++) parts.Add(list[(int)i]);
        parts.Add(list[(int)b.para][..(int)b.off]);
        return string.Join("\n", parts);
    }

    // ---- caret ----

    public bool Move(ref XhwpCaret c, uint how)
    {
        var p = Clamp(c.pos);
        var list = Doc.ListOf(p)!;
        var text = list[(int)p.para];
        bool body = p.depth == 0;
        var lines = Doc.Lines();
        int li = body ? lines.IndexOf(Doc.LineAt(p.para, p.off)) : -1, goal = c.goal_x;
        void ToLine(int i)
        {
            i = Math.Clamp(i, 0, lines.Count - 1);
            var l = lines[i];
            int col = goal != int.MinValue ? (goal - Doc.BodyX) / Doc.Adv : (int)p.off - lines[li].Start;
            p.para = (uint)l.Para; p.off = (uint)Math.Clamp(l.Start + col, l.Start, l.End);
        }
        bool IsWord(char ch) => char.IsLetterOrDigit(ch);
        switch (how)
        {
            case 0:
                if (p.off > 0) p.off--;
                else if (p.para > 0) { p.para--; p.off = (uint)list[(int)p.para].Length; }
                else return false;
                break;
            case 1:
                if (p.off < text.Length) p.off++;
                else if (p.para + 1 < list.Count) { p.para++; p.off = 0; }
                else return false;
                break;
            case 2:
                if (p.off == 0) goto case 0;
                while (p.off > 0 && !IsWord(text[(int)p.off - 1])) p.off--;
                while (p.off > 0 && IsWord(text[(int)p.off - 1])) p.off--;
                break;
            case 3:
                if (p.off == text.Length) goto case 1;
                while (p.off < text.Length && IsWord(text[(int)p.off])) p.off++;
                while (p.off < text.Length && !IsWord(text[(int)p.off])) p.off++;
                break;
            case 4 when body: if (li == 0) return false; ToLine(li - 1); break;
            case 5 when body: if (li == lines.Count - 1) return false; ToLine(li + 1); break;
            case 6 when body: p.off = (uint)lines[li].Start; break;
            case 7 when body: p.off = (uint)lines[li].End; break;
            case 6 or 8: p.off = 0; break;
            case 7 or 9: p.off = (uint)text.Length; break;
            case 10 when body: ToLine(li - Doc.PerPage); break;
            case 11 when body: ToLine(li + Doc.PerPage); break;
            case 12: p.para = 0; p.off = 0; break;
            case 13: p.para = (uint)list.Count - 1; p.off = (uint)list[^1].Length; break;
            default: return false;
        }
        c.pos = p;
        c.upstream = 0;
        if (how is not (4 or 5 or 10 or 11)) c.goal_x = int.MinValue;
        return true;
    }

    public bool Hit(uint page, int x, int y, out XhwpCaret c)
    {
        c = default;
        c.goal_x = int.MinValue;
        var lines = Doc.Lines().Where(l => l.Page == page).ToList();
        if (lines.Count == 0) return false;
        var l = lines.LastOrDefault(l => l.Y <= y, lines[0]);
        c.pos.para = (uint)l.Para;
        c.pos.off = (uint)Math.Clamp(l.Start + (int)Math.Round((x - Doc.BodyX) / (double)Doc.Adv), l.Start, l.End);
        return true;
    }

    /// <summary>Each line's part of the range, as a rectangle on its page.</summary>
    public List<XhwpRect> Selection(XhwpPos a, XhwpPos b)
    {
        if (Before(b, a)) (a, b) = (b, a);
        var rects = new List<XhwpRect>();
        if (a.depth != 0 || b.depth != 0) return rects;
        a = Clamp(a); b = Clamp(b);
        foreach (var l in Doc.Lines())
        {
            int s = l.Para == a.para ? Math.Max(l.Start, (int)a.off) : l.Start;
            int e = l.Para == b.para ? Math.Min(l.End, (int)b.off) : l.End;
            if (l.Para < a.para || l.Para > b.para || e < s || (e == s && l.End > l.Start)) continue;
            rects.Add(new XhwpRect { page = (uint)l.Page, x = Doc.BodyX + (s - l.Start) * Doc.Adv, y = l.Y, w = (e - s) * Doc.Adv, h = Doc.LineH });
        }
        return rects;
    }

    public (XhwpPos A, XhwpPos B) ClickRange(XhwpPos p, uint clicks, bool margin)
    {
        p = Clamp(p);
        var text = Doc.Text(p)!;
        var (a, b) = (p, p);
        if (clicks >= 3 || (clicks == 2 && margin)) { a.off = 0; b.off = (uint)text.Length; }
        else if (clicks == 2)
        {
            while (a.off > 0 && char.IsLetterOrDigit(text[(int)a.off - 1])) a.off--;
            while (b.off < text.Length && char.IsLetterOrDigit(text[(int)b.off])) b.off++;
        }
        return (a, b);
    }
}

sealed partial class Editor
{
    /// <summary>The bytes a save writes: the plain form (and a version, when auto history is on).</summary>
    public byte[] Saved()
    {
        var plain = Doc.Plain();
        OnSaved(plain);
        return plain;
    }

    partial void OnSaved(byte[] plain);

    public byte[] DisplayBytes(int first, int last) => Doc.Display(Fonts.Family, first, last, (w, page) => DisplayExtra(w, page));

    partial void DisplayExtra(DlWriter w, int page);
}
