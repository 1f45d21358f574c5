// A plain stand-in for the xhwp engine's PDF side (no pdfium): it reads the plain PDFs that it writes
// and small hand-made ones (page objects in order, /MediaBox, /Rotate, content streams plain or
// Flate, the text of Tj/TJ/'/" at their Td/Tm positions, /Outlines titles and /Link URIs), and
// writes a document back as a plain PDF. Rendering paints each text run's box dark on white, turned
// by the page's rotation.
// Operations of pdfdoc_call: {op: "rotate", page, angle}, {op: "delete", pages: [...]}; others
// answer {ok: false, error}.
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace XHwpStub;

sealed record PdfRun(string Text, float X, float Y, float Size)
{
    /// <summary>
    /// Width is guessed as half the font size per character, counting at least one, rather than
    /// taken from glyph widths: "Hello" at 12 pt gives 5 * 12 * 0.5 = 30.
    /// </summary>
    public float W => Math.Max(1, Text.Length) * Size * 0.5f;
}

sealed class PdfPage
{
    public float W = 595, H = 842;
    public int Rotate;
    public List<PdfRun> Runs = [];
    public List<(string Uri, float X, float Y, float W, float H)> Links = [];
    public (string Kind, byte[] Data, int W, int H)? Image;
}

sealed class PdfDoc
{
    public List<PdfPage> Pages = [];
    public List<(string Title, int Page, int Depth)> Outline = [];
    public JsonObject Meta = [];
    public bool Annotations = true, Tagged;

    static readonly Encoding Latin1 = Encoding.Latin1;

    // ---- reading ----

    sealed class Obj { public string Dict = ""; public byte[]? Stream; }

    public static PdfDoc? Read(byte[] bytes, string? password, out string? error)
    {
        error = null;
        var text = Latin1.GetString(bytes);
        if (!text.StartsWith("%PDF-")) { error = "PDF가 아닙니다 (%PDF- 머리가 없습니다)."; return null; }
        var objs = new Dictionary<int, Obj>();
        // Objects are found by scanning the file for "N G obj … endobj", not through the
        // cross-reference table, so objects inside compressed object streams are never found and
        // generation numbers are not compared.
        foreach (Match m in Regex.Matches(text, @"(\d+)\s+\d+\s+obj\b(.*?)\bendobj", RegexOptions.Singleline))
        {
            var body = m.Groups[2].Value;
            var o = new Obj { Dict = body };
            var si = Regex.Match(body, @"\bstream\r?\n");
            if (si.Success)
            {
                o.Dict = body[..si.Index];
                int start = m.Groups[2].Index + si.Index + si.Length;
                int end = text.IndexOf("endstream", start, StringComparison.Ordinal);
                // An indirect /Length (n 0 R) is not followed. A direct one is used only if just
                // whitespace lies between its end and endstream. Otherwise the stream runs up to
                // endstream, keeping the line break before it.
                if (Regex.Match(o.Dict, @"/Length\s+(\d+)(?!\s+\d+\s+R)") is { Success: true } lm && start + int.Parse(lm.Groups[1].Value) is var at
                    && at <= end && text.AsSpan(at, end - at).Trim().Length == 0)
                    end = at;
                var raw = bytes[start..end];
                // Only FlateDecode is undone, without /DecodeParms predictors; other filters leave
                // the bytes encoded, and Flate data that fails to inflate is kept raw with no
                // error.
                if (o.Dict.Contains("/FlateDecode"))
                    try { using var z = new ZLibStream(new MemoryStream(raw), CompressionMode.Decompress); var ms = new MemoryStream(); z.CopyTo(ms); raw = ms.ToArray(); }
                    catch (InvalidDataException) { }
                o.Stream = raw;
            }
            objs[int.Parse(m.Groups[1].Value)] = o;
        }
        var trailer = text.LastIndexOf("trailer", StringComparison.Ordinal) is >= 0 and var ti ? text[ti..] : "";
        // Any /Encrypt refuses the file, with or without a password; the password only picks the
        // message. A PDF reader would decrypt it, and opens one whose user password is empty
        // without asking.
        if (trailer.Contains("/Encrypt") || objs.Values.Any(o => o.Dict.Contains("/Encrypt")))
        {
            error = password == null ? "암호가 걸린 PDF입니다: 암호가 필요합니다." : "이 PDF의 암호화는 읽을 수 없습니다.";
            return null;
        }
        int? Ref(string dict, string key) => Regex.Match(dict, "/" + key + @"\s+(\d+)\s+\d+\s+R") is { Success: true } r ? int.Parse(r.Groups[1].Value) : null;
        var rootId = Ref(trailer, "Root") ?? objs.FirstOrDefault(kv => Regex.IsMatch(kv.Value.Dict, @"/Type\s*/Catalog")).Key;
        if (!objs.TryGetValue(rootId, out var root)) { error = "PDF의 문서 목록(/Root)을 찾을 수 없습니다."; return null; }

        var doc = new PdfDoc();
        doc.Tagged = Regex.IsMatch(Ref(root.Dict, "MarkInfo") is { } markId && objs.TryGetValue(markId, out var mark) ? mark.Dict : root.Dict, @"/Marked\s+true");
        var pageIds = new List<int>();
        void Walk(int id, float[]? box, int rotate, int depth)
        {
            if (depth > 32 || !objs.TryGetValue(id, out var node)) return;
            var d = node.Dict;
            if (Regex.Match(d, @"/MediaBox\s*\[\s*([-\d.\s]+)\]") is { Success: true } mb)
                box = mb.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            if (Regex.Match(d, @"/Rotate\s+(-?\d+)") is { Success: true } rm) rotate = int.Parse(rm.Groups[1].Value);
            if (Regex.IsMatch(d, @"/Type\s*/Pages"))
            {
                if (Regex.Match(d, @"/Kids\s*\[([^\]]*)\]") is { Success: true } kids)
                    foreach (Match k in Regex.Matches(kids.Groups[1].Value, @"(\d+)\s+\d+\s+R")) Walk(int.Parse(k.Groups[1].Value), box, rotate, depth + 1);
                return;
            }
            var page = new PdfPage { Rotate = ((rotate % 360) + 360) % 360 };
            if (box is { Length: 4 }) (page.W, page.H) = (box[2] - box[0], box[3] - box[1]);
            var contents = Regex.Match(d, @"/Contents\s*(\[[^\]]*\]|\d+\s+\d+\s+R)");
            if (contents.Success)
                foreach (Match c in Regex.Matches(contents.Groups[1].Value, @"(\d+)\s+\d+\s+R"))
                    if (objs.TryGetValue(int.Parse(c.Groups[1].Value), out var s) && s.Stream != null) page.Runs.AddRange(Runs(Latin1.GetString(s.Stream)));
            if (Regex.Match(d, @"/Annots\s*\[([^\]]*)\]") is { Success: true } annots)
                foreach (Match a in Regex.Matches(annots.Groups[1].Value, @"(\d+)\s+\d+\s+R"))
                    if (objs.TryGetValue(int.Parse(a.Groups[1].Value), out var an) && an.Dict.Contains("/Link")
                        && Regex.Match(an.Dict, @"/Rect\s*\[\s*([-\d.\s]+)\]") is { Success: true } rect
                        && Regex.Match(an.Dict, @"/URI\s*(\((?:\\.|[^\\)])*\)|<[0-9A-Fa-f\s]*>)") is { Success: true } uri)
                    {
                        var r = rect.Groups[1].Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                        if (r.Length == 4) page.Links.Add((Str(uri.Groups[1].Value), r[0], r[1], r[2] - r[0], r[3] - r[1]));
                    }
            pageIds.Add(id);
            doc.Pages.Add(page);
        }
        if (Ref(root.Dict, "Pages") is { } pagesId) Walk(pagesId, null, 0, 0);
        if (Ref(root.Dict, "Outlines") is { } outId && objs.TryGetValue(outId, out var outlines))
        {
            var seen = new HashSet<int>();
            void Items(int? id, int depth)
            {
                while (id is { } i && seen.Add(i) && objs.TryGetValue(i, out var item))
                {
                    var t = Regex.Match(item.Dict, @"/Title\s*(\((?:\\.|[^\\)])*\)|<[0-9A-Fa-f\s]*>)");
                    // Only explicit destination arrays, under /Dest or an action's /D, give a
                    // page; a named destination is not looked up and, like a reference to no
                    // listed page, gives -1.
                    var dest = Regex.Match(item.Dict, @"/D(?:est)?\s*\[\s*(\d+)\s+\d+\s+R");
                    doc.Outline.Add((t.Success ? Str(t.Groups[1].Value) : "", dest.Success ? pageIds.IndexOf(int.Parse(dest.Groups[1].Value)) : -1, depth));
                    Items(Ref(item.Dict, "First"), depth + 1);
                    id = Ref(item.Dict, "Next");
                }
            }
            Items(Ref(outlines.Dict, "First"), 0);
        }
        if (Ref(trailer, "Info") is { } infoId && objs.TryGetValue(infoId, out var info))
            foreach (Match kv in Regex.Matches(info.Dict, @"/(\w+)\s*(\((?:\\.|[^\\)])*\)|<[0-9A-Fa-f\s]*>)")) doc.Meta[kv.Groups[1].Value] = Str(kv.Groups[2].Value);
        return doc;
    }

    /// <summary>A literal or hex string; a hex string that opens with FEFF is UTF-16BE.</summary>
    static string Str(string s)
    {
        if (s.StartsWith('<'))
        {
            var hex = Regex.Replace(s[1..^1], @"\s", "");
            if (hex.Length % 2 == 1) hex += "0";
            var b = Convert.FromHexString(hex);
            return b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF ? Encoding.BigEndianUnicode.GetString(b, 2, b.Length - 2) : Latin1.GetString(b);
        }
        var sb = new StringBuilder();
        for (int i = 1; i < s.Length - 1; i++)
        {
            if (s[i] != '\\') { sb.Append(s[i]); continue; }
            char c = s[++i];
            if (c is >= '0' and <= '7')
            {
                int n = 0, k = 0;
                while (k < 3 && i < s.Length - 1 && s[i] is >= '0' and <= '7') { n = n * 8 + (s[i] - '0'); i++; k++; }
                i--;
                sb.Append((char)n);
            }
            else sb.Append(c switch { 'n' => '\n', 'r' => '\r', 't' => '\t', 'b' => '\b', 'f' => '\f', _ => c });
        }
        var t = sb.ToString();
        return t.Length >= 2 && t[0] == '\u00FE' && t[1] == '\u00FF' ? Encoding.BigEndianUnicode.GetString(Latin1.GetBytes(t[2..])) : t;
    }

    /// <summary>The text runs of a content stream at their text-space positions.</summary>
    static List<PdfRun> Runs(string content)
    {
        var runs = new List<PdfRun>();
        var stack = new List<string>();
        float size = 12, lead = 0, lx = 0, ly = 0, x = 0, y = 0;
        // Positions keep only the translation of Td, TD and Tm: cm, Tm scaling and Tc, Tw, Tz and
        // TJ spacing are ignored, and showing text does not advance the position as it does in
        // PDF, so runs shown one after another share a start point.
        foreach (Match t in Regex.Matches(content, @"\((?:\\.|[^\\)])*\)|<[0-9A-Fa-f\s]*>|\[|\]|/[^\s/\[\]()<>]+|[-+.\d]+|[A-Za-z'""*]+"))
        {
            var tok = t.Value;
            float F(int back) => stack.Count >= back && float.TryParse(stack[^back], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
            void Show(string s) { if (s.Length > 0) runs.Add(new PdfRun(s, x, y, size)); }
            switch (tok)
            {
                case "BT": x = y = lx = ly = 0; break;
                case "Tf": size = F(1); break;
                case "TL": lead = F(1); break;
                case "Td": lx += F(2); ly += F(1); (x, y) = (lx, ly); break;
                case "TD": lead = -F(1); lx += F(2); ly += F(1); (x, y) = (lx, ly); break;
                case "Tm": lx = F(2); ly = F(1); (x, y) = (lx, ly); break;
                case "T*": ly -= lead; (x, y) = (lx, ly); break;
                // Strings are read as Latin-1, or UTF-16BE after FE FF, not through the font's
                // encoding or ToUnicode map, so two-byte codes of CID fonts come out as pairs of
                // characters.
                case "Tj": if (stack.Count > 0) Show(Str(stack[^1])); break;
                case "'" or "\"": ly -= lead; (x, y) = (lx, ly); if (stack.Count > 0) Show(Str(stack[^1])); break;
                case "TJ":
                {
                    int open = stack.LastIndexOf("[");
                    if (open >= 0) Show(string.Concat(stack.Skip(open + 1).Where(s => s.StartsWith('(') || s.StartsWith('<')).Select(Str)));
                    break;
                }
            }
            if (tok is "Tj" or "TJ" or "'" or "\"" or "Tf" or "Td" or "TD" or "Tm" or "TL" or "T*" or "BT" or "ET") stack.Clear();
            else stack.Add(tok);
        }
        return runs;
    }

    // ---- writing ----

    static string Lit(string s) => s.All(c => c is >= ' ' and < (char)127)
        ? "(" + s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")"
        : "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s)) + ">";

    static string Num(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    public byte[] Write() => Write(Enumerable.Range(0, Pages.Count));

    /// <summary>A plain PDF of the listed pages: Helvetica text, uncompressed streams, links, outline, info.</summary>
    public byte[] Write(IEnumerable<int> which)
    {
        var pages = which.Select(i => Pages[i]).ToList();
        var objs = new List<byte[]>();
        int Add(string s, byte[]? stream = null)
        {
            var head = Latin1.GetBytes(s);
            objs.Add(stream == null ? head : [.. head, .. Latin1.GetBytes($"\n/Length {stream.Length} >>\nstream\n"), .. stream, .. "\nendstream"u8]);
            return objs.Count;
        }
        int catalogAt = Add(""), pagesAt = Add(""), fontAt = Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        var kids = new List<int>();
        foreach (var p in pages)
        {
            var c = new StringBuilder();
            string xobj = "";
            if (p.Image is { } img)
            {
                var (filter, data) = img.Kind == "jpeg" ? ("/Filter /DCTDecode", img.Data)
                    : ("", Enumerable.Range(0, img.W * img.H).SelectMany(i => new[] { img.Data[4 * i], img.Data[4 * i + 1], img.Data[4 * i + 2] }).ToArray());
                int im = Add($"<< /Type /XObject /Subtype /Image /Width {img.W} /Height {img.H} /ColorSpace /DeviceRGB /BitsPerComponent 8 {filter}", data);
                xobj = $" /XObject << /Im0 {im} 0 R >>";
                c.Append($"q {Num(p.W)} 0 0 {Num(p.H)} 0 0 cm /Im0 Do Q\n");
            }
            foreach (var r in p.Runs) c.Append($"BT /F1 {Num(r.Size)} Tf {Num(r.X)} {Num(r.Y)} Td {Lit(r.Text)} Tj ET\n");
            int content = Add("<<", Latin1.GetBytes(c.ToString()));
            var annots = p.Links.Select(l => Add($"<< /Type /Annot /Subtype /Link /Rect [{Num(l.X)} {Num(l.Y)} {Num(l.X + l.W)} {Num(l.Y + l.H)}] /Border [0 0 0] /A << /S /URI /URI {Lit(l.Uri)} >> >>")).ToList();
            kids.Add(Add($"<< /Type /Page /Parent {pagesAt} 0 R /MediaBox [0 0 {Num(p.W)} {Num(p.H)}] /Rotate {p.Rotate} /Contents {content} 0 R " +
                $"/Resources << /Font << /F1 {fontAt} 0 R >>{xobj} >>{(annots.Count > 0 ? " /Annots [" + string.Join(" ", annots.Select(a => $"{a} 0 R")) + "]" : "")} >>"));
        }
        var map = which.Select((old, i) => (old, i)).ToDictionary(x => x.old, x => x.i);
        var items = Outline.Where(o => map.ContainsKey(o.Page)).ToList();
        string outlines = "";
        if (items.Count > 0)
        {
            // each item's parent is the last item before it that is less deep (-1: the outline root)
            int outAt = objs.Count + 1;
            var parent = Enumerable.Range(0, items.Count).Select(i => Enumerable.Range(0, i).LastOrDefault(j => items[j].Depth < items[i].Depth, -1)).ToList();
            int At(int i) => i < 0 ? outAt : outAt + 1 + i;
            List<int> Under(int p) => Enumerable.Range(0, items.Count).Where(i => parent[i] == p).ToList();
            string Children(int p) => Under(p) is { Count: > 0 } c ? $" /First {At(c[0])} 0 R /Last {At(c[^1])} 0 R /Count {c.Count}" : "";
            Add($"<< /Type /Outlines{Children(-1)} >>");
            for (int i = 0; i < items.Count; i++)
            {
                var siblings = Under(parent[i]);
                int k = siblings.IndexOf(i);
                Add($"<< /Title {Lit(items[i].Title)} /Parent {At(parent[i])} 0 R /Dest [{kids[map[items[i].Page]]} 0 R /Fit]{Children(i)}"
                    + (k > 0 ? $" /Prev {At(siblings[k - 1])} 0 R" : "") + (k + 1 < siblings.Count ? $" /Next {At(siblings[k + 1])} 0 R" : "") + " >>");
            }
            outlines = $" /Outlines {outAt} 0 R";
        }
        int infoAt = Add("<< " + string.Concat(Meta.Select(kv => $"/{kv.Key} {Lit((string?)kv.Value ?? "")} ")) + "/Producer (xhwp stand-in) >>");
        objs[catalogAt - 1] = Latin1.GetBytes($"<< /Type /Catalog /Pages {pagesAt} 0 R{outlines} >>");
        objs[pagesAt - 1] = Latin1.GetBytes($"<< /Type /Pages /Kids [{string.Join(" ", kids.Select(k => $"{k} 0 R"))}] /Count {kids.Count} >>");

        var s = new MemoryStream();
        s.Write("%PDF-1.4\n"u8);
        var offsets = new List<long>();
        for (int i = 0; i < objs.Count; i++)
        {
            offsets.Add(s.Position);
            s.Write(Latin1.GetBytes($"{i + 1} 0 obj\n"));
            s.Write(objs[i]);
            s.Write("\nendobj\n"u8);
        }
        long xref = s.Position;
        var tail = new StringBuilder($"xref\n0 {objs.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) tail.Append($"{o:D10} 00000 n \n");
        tail.Append($"trailer\n<< /Size {objs.Count + 1} /Root {catalogAt} 0 R /Info {infoAt} 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        s.Write(Latin1.GetBytes(tail.ToString()));
        return s.ToArray();
    }

    /// <summary>Bookmarks follow the pages: those from a page on move by the count inserted there
    /// (or removed, when negative).</summary>
    public void Moved(int from, int by) => Outline = [.. Outline.Select(o => (o.Title, o.Page >= from ? o.Page + by : o.Page, o.Depth))];

    /// <summary>Deletes pages: a bookmark to one of them goes and its children take its place; the
    /// bookmarks after them move up.</summary>
    public void Delete(List<int> pages)
    {
        foreach (var p in pages.OrderDescending()) Pages.RemoveAt(p);
        for (int i = 0; i < Outline.Count; i++)
            if (pages.Contains(Outline[i].Page))
            {
                for (int j = i + 1; j < Outline.Count && Outline[j].Depth > Outline[i].Depth; j++) Outline[j] = Outline[j] with { Depth = Outline[j].Depth - 1 };
                Outline.RemoveAt(i--);
            }
        foreach (var p in pages.OrderDescending()) Moved(p + 1, -1);
    }

    /// <summary>A page for each group of lines, top to bottom, in 12-point Helvetica.</summary>
    public static PdfDoc OfLines(IEnumerable<IEnumerable<string>> pages, float w = 595, float h = 842)
    {
        var doc = new PdfDoc();
        foreach (var lines in pages)
        {
            var page = new PdfPage { W = w, H = h };
            float y = h - 72;
            foreach (var l in lines) { if (l.Length > 0) page.Runs.Add(new PdfRun(l, 72, y, 12)); y -= 16; }
            doc.Pages.Add(page);
        }
        return doc;
    }

    // ---- rendering ----

    /// <summary>RGBA pixels of the page at the scale: white, each run's box dark, links outlined blue
    /// when annotations are on; turned clockwise by the page's rotation.</summary>
    public byte[] Render(int page, float scale, out int w, out int h)
    {
        var p = Pages[page];
        w = Math.Max(1, (int)Math.Ceiling(p.W * scale));
        h = Math.Max(1, (int)Math.Ceiling(p.H * scale));
        var px = new byte[w * h * 4];
        Array.Fill(px, (byte)255);
        int W = w, H = h;
        void Box(float x0, float y0, float bw, float bh, byte r, byte g, byte b, bool outline)
        {
            int l = (int)(x0 * scale), t = (int)((p.H - y0 - bh) * scale), rr = (int)Math.Ceiling((x0 + bw) * scale), bb = (int)Math.Ceiling((p.H - y0) * scale);
            for (int y = Math.Max(0, t); y < Math.Min(H, bb); y++)
                for (int x = Math.Max(0, l); x < Math.Min(W, rr); x++)
                    if (!outline || y == t || y == bb - 1 || x == l || x == rr - 1)
                    { int i = (y * W + x) * 4; (px[i], px[i + 1], px[i + 2], px[i + 3]) = (r, g, b, 255); }
        }
        foreach (var run in p.Runs) Box(run.X, run.Y - run.Size * 0.2f, run.W, run.Size, 32, 32, 32, false);
        if (Annotations) foreach (var l in p.Links) Box(l.X, l.Y, l.W, l.H, 0, 0, 255, true);
        if (p.Rotate is not (90 or 180 or 270)) return px;
        (w, h) = p.Rotate == 180 ? (W, H) : (H, W);
        var turned = new byte[px.Length];
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                var (tx, ty) = p.Rotate switch { 90 => (H - 1 - y, x), 180 => (W - 1 - x, H - 1 - y), _ => (y, W - 1 - x) };
                Array.Copy(px, (y * W + x) * 4, turned, (ty * w + tx) * 4, 4);
            }
        return turned;
    }

    /// <summary>The size a JPEG declares in its first SOF marker.</summary>
    public static (int W, int H)? JpegSize(byte[] b)
    {
        for (int i = 2; i + 9 < b.Length;)
        {
            if (b[i] != 0xFF) return null;
            int marker = b[i + 1], len = (b[i + 2] << 8) | b[i + 3];
            if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC)) return ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]);
            i += 2 + len;
        }
        return null;
    }
}
