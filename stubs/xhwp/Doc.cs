// A plain stand-in for the xhwp engine. Its document form is UTF-8 text, one paragraph per line;
// its layout is fixed: A4 paper, fixed margins, a fixed line height and a fixed advance per
// UTF-16 unit. A locked document is "XHWPLOCK" + entropy + a password check + the text masked
// with a SHA-256 key stream.
using System.Security.Cryptography;
using System.Text;
using XHwp.Core.Native;

namespace XHwpStub;

sealed class Doc
{
    public const int PaperW = 59528, PaperH = 84188;
    public const int Left = 8504, Top = 5668, HeaderH = 4252, FooterH = 4252, Bottom = 4252;
    public const int BodyX = Left, BodyY = Top + HeaderH, BodyW = PaperW - 2 * Left, BodyH = PaperH - BodyY - Bottom - FooterH;
    public const int LineH = 1600, Adv = 1000, Size = 1000, Baseline = 1000;
    public const int PerLine = BodyW / Adv, PerPage = BodyH / LineH;
    public const ushort HeaderCell = 65533, FooterCell = 65532, MemoCell = 65534;
    static readonly byte[] Magic = "XHWPLOCK"u8.ToArray();

    public List<string> Body = [""];
    /// <summary>Paragraph lists beside the body (header, footer, memo bodies), by their path step.</summary>
    public Dictionary<(uint Para, ushort Ctrl, ushort Cell), List<string>> Subs = [];

    public static Doc? Parse(ReadOnlySpan<byte> bytes, out string? error)
    {
        error = null;
        if (bytes.Length == 0) { error = "빈 파일은 문서가 아닙니다."; return null; }
        if (bytes.IndexOf((byte)0) >= 0) { error = "문서 형식을 알 수 없습니다 (평문 문서가 아닙니다)."; return null; }
        if (bytes.StartsWith(Magic)) { error = "암호가 걸린 문서입니다."; return null; }
        string text;
        try { text = new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { error = "문서 형식을 알 수 없습니다 (UTF-8이 아닙니다)."; return null; }
        var lines = text.Replace("\r\n", "\n").Split('\n').ToList();
        if (lines.Count > 1 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return new Doc { Body = lines };
    }

    public static byte[] Blank => "\n"u8.ToArray();

    /// <summary>The text as saved: the U+FFFC anchors of the session's controls are not in it.</summary>
    public byte[] Plain() => Encoding.UTF8.GetBytes(string.Join("\n", Body).Replace("\uFFFC", "") + "\n");

    public Doc Clone() => new() { Body = [.. Body], Subs = Subs.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()) };

    public List<string>? ListOf(in XhwpPos p)
    {
        if (p.depth == 0) return Body;
        if (p.depth != 1) return null;
        return Subs.TryGetValue((p.path[0].para, p.path[0].ctrl, p.path[0].cell), out var l) ? l : null;
    }

    public string? Text(in XhwpPos p) => ListOf(p) is { } l && p.para < l.Count ? l[(int)p.para] : null;

    // ---- layout ----

    public readonly record struct Line(int Para, int Start, int End, int Page, int Y);

    public List<Line> Lines()
    {
        var lines = new List<Line>();
        int n = 0;
        for (int i = 0; i < Body.Count; i++)
        {
            int len = Body[i].Length, s = 0;
            do
            {
                int e = Math.Min(len, s + PerLine);
                lines.Add(new(i, s, e, n / PerPage, BodyY + n % PerPage * LineH));
                n++; s = e;
            } while (s < len);
        }
        return lines;
    }

    public int PageCount => Lines()[^1].Page + 1;

    /// <summary>The line that holds a body offset: the first whose range takes it.</summary>
    public Line LineAt(uint para, uint off)
    {
        var lines = Lines().Where(l => l.Para == para).ToList();
        if (lines.Count == 0) return Lines()[^1];
        return lines.FirstOrDefault(l => off < l.End) is { End: > 0 } hit ? hit : lines[^1];
    }

    /// <summary>Where a position's caret stands: body lines on their page, header and footer in
    /// their boxes on page 0, memo bodies right of the paper beside their anchor.</summary>
    public (uint Page, int X, int Y)? Place(in XhwpPos p)
    {
        if (Text(p) is not { } t || p.off > t.Length) return null;
        if (p.depth == 0)
        {
            var l = LineAt(p.para, p.off);
            return ((uint)l.Page, BodyX + (int)(p.off - l.Start) * Adv, l.Y);
        }
        var step = p.path[0];
        int x = BodyX + (int)p.off * Adv, y = (int)p.para * LineH;
        return step.cell switch
        {
            HeaderCell => (0, x, Top + y),
            FooterCell => (0, x, PaperH - Bottom - FooterH + y),
            _ => LineAt(step.para, 0) is var a ? ((uint)a.Page, PaperW + 1000 + (int)p.off * Adv, a.Y + y) : null,
        };
    }

    // ---- display list (../shared/DISPLAYLIST.md) ----

    public delegate void PageExtra(DlWriter w, int page);

    public byte[] Display(string family, int first, int last, PageExtra? extra = null)
    {
        var w = new DlWriter();
        var lines = Lines();
        w.File(last - first + 1);
        for (int page = first; page <= last; page++)
        {
            w.Page(PaperW, PaperH);
            w.Font(0, family.Replace(" ", "") + "-Regular", family);
            foreach (var l in lines.Where(l => l.Page == page))
                w.Glyphs(Body[l.Para][l.Start..l.End], BodyX, l.Y + Baseline);
            foreach (var (cell, y0) in new[] { (HeaderCell, Top), (FooterCell, PaperH - Bottom - FooterH) })
                if (Subs.TryGetValue((0, 0, cell), out var list))
                    for (int i = 0; i < list.Count; i++) w.Glyphs(list[i], BodyX, y0 + i * LineH + Baseline);
            extra?.Invoke(w, page);
            w.EndPage();
        }
        return w.ToArray();
    }

    // ---- locked form ----

    public static bool IsLocked(ReadOnlySpan<byte> b) => b.StartsWith(Magic);

    static byte[] Check(string pw, byte[] entropy) => SHA256.HashData([.. Encoding.UTF8.GetBytes(pw), .. entropy, .. "check"u8]);

    static byte[] Mask(byte[] data, string pw, byte[] entropy)
    {
        var o = new byte[data.Length];
        var key = Encoding.UTF8.GetBytes(pw);
        for (int block = 0; block * 32 < data.Length; block++)
        {
            var ks = SHA256.HashData([.. key, .. entropy, .. BitConverter.GetBytes(block)]);
            for (int i = 0; i < 32 && block * 32 + i < data.Length; i++) o[block * 32 + i] = (byte)(data[block * 32 + i] ^ ks[i]);
        }
        return o;
    }

    public static byte[] Lock(byte[] plain, string pw, byte[] entropy)
    {
        var e = SHA256.HashData(entropy);
        return [.. Magic, .. e, .. Check(pw, e), .. Mask(plain, pw, e)];
    }

    /// <summary>The plain bytes, or null when the password does not open them.</summary>
    public static byte[]? Unlock(ReadOnlySpan<byte> locked, string pw)
    {
        if (locked.Length < Magic.Length + 64) return null;
        var e = locked.Slice(Magic.Length, 32).ToArray();
        if (!locked.Slice(Magic.Length + 32, 32).SequenceEqual(Check(pw, e))) return null;
        return Mask(locked[(Magic.Length + 64)..].ToArray(), pw, e);
    }
}

/// <summary>Writes display-list bytes as ../shared/DISPLAYLIST.md lays them out.</summary>
sealed class DlWriter
{
    readonly MemoryStream _s = new();
    readonly BinaryWriter _w;
    long _countAt, _itemAt;
    uint _items;

    public DlWriter() => _w = new BinaryWriter(_s, Encoding.UTF8, true);

    public void File(int pages) { _w.Write("XDL1"u8); _w.Write((uint)pages); }

    public void Page(int w, int h) { _w.Write(w); _w.Write(h); _countAt = _s.Position; _w.Write(0u); _items = 0; }

    public void EndPage()
    {
        var end = _s.Position;
        _s.Position = _countAt; _w.Write(_items); _s.Position = end;
    }

    void Begin(ushort tag) { _w.Write(tag); _itemAt = _s.Position; _w.Write(0u); _items++; }

    void End()
    {
        var end = _s.Position;
        _s.Position = _itemAt; _w.Write((uint)(end - _itemAt - 4)); _s.Position = end;
    }

    void Str(string s) { var b = Encoding.UTF8.GetBytes(s); _w.Write((ushort)b.Length); _w.Write(b); }

    public void Font(uint face, string postScript, string family) { Begin(1); _w.Write(face); Str(postScript); Str(family); End(); }

    public void Rect(int x, int y, int w, int h, uint fill) { Begin(2); _w.Write(x); _w.Write(y); _w.Write(w); _w.Write(h); _w.Write(fill); End(); }

    /// <summary>One glyph run: a glyph per UTF-16 unit, id its code, advancing a fixed step from x on the baseline.</summary>
    public void Glyphs(string text, int x, int baseline, int size = Doc.Size, uint color = 0)
    {
        Begin(5);
        _w.Write(0u); _w.Write(size); _w.Write(size); _w.Write(color); _w.Write((byte)0); _w.Write(0);
        var shown = Enumerable.Range(0, text.Length).Where(i => text[i] >= ' ' && text[i] != '\uFFFC').ToList(); // controls take their place unseen
        _w.Write((uint)shown.Count);
        foreach (var i in shown) { _w.Write((ushort)text[i]); _w.Write(x + i * size); _w.Write(baseline); _w.Write((uint)text[i]); }
        End();
    }

    public void Image(int x, int y, int w, int h, ushort binId)
    {
        Begin(6); _w.Write(x); _w.Write(y); _w.Write(w); _w.Write(h); _w.Write(binId); _w.Write((byte)0); End();
    }

    public byte[] ToArray() { _w.Flush(); return _s.ToArray(); }
}
