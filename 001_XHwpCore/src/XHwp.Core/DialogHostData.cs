/*
 * Supplies the rows for dialog combo and list boxes as (label, JSON value) pairs, plus the style
 * edits for each style set. Character-map rows come from fixed Unicode ranges filtered by
 * category. Hanja rows come from two tab-separated files that LoadHanja reads once into shared
 * static collections guarded by Gate. Family is the single entry point: it parses a
 * "kind:argument" key, dispatches to these builders and memoizes some results. Hanja lookups
 * return empty lists until LoadHanja has read at least one row.
 */
namespace XHwp.Core;

using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

/// <summary>대화상자의 COMBOBOX·LISTBOX 원천.</summary>
public static class DialogHostData
{
    /// <summary>
    /// Each string is both the displayed label and the JSON value, so a selected row hands back the
    /// text itself.
    /// </summary>
    private static List<(string, JsonNode)> Rows(IEnumerable<string> xs) =>
        xs.Select(x => (x, (JsonNode)JsonValue.Create(x))).ToList();

    // MARK: – 글자표 (범위로부터만 구성한다)

    /// <summary>글자표의 '글자 영역' — (key, 표시명, 시작, 끝). 값은 Unicode 코드 지점.</summary>
    public static readonly (string Key, string Title, int Start, int End)[] CharAreas =
    {
        ("latin1", "라틴 1 보충", 0x00A0, 0x00FF),
        ("greek", "그리스 문자", 0x0370, 0x03FF),
        ("cyrillic", "키릴 문자", 0x0400, 0x04FF),
        ("punct", "일반 구두점", 0x2000, 0x206F),
        ("supsub", "위·아래 첨자", 0x2070, 0x209F),
        ("currency", "통화 기호", 0x20A0, 0x20CF),
        ("letterlike", "문자 같은 기호", 0x2100, 0x214F),
        ("number", "숫자 형태(로마 숫자)", 0x2150, 0x218F),
        ("arrows", "화살표", 0x2190, 0x21FF),
        ("math", "수학 연산자", 0x2200, 0x22FF),
        ("technical", "기타 기술 기호", 0x2300, 0x23FF),
        ("enclosed", "원·괄호 숫자와 문자", 0x2460, 0x24FF),
        ("box", "상자 그리기", 0x2500, 0x257F),
        ("blocks", "블록 요소", 0x2580, 0x259F),
        ("shapes", "도형", 0x25A0, 0x25FF),
        ("misc", "기타 기호", 0x2600, 0x26FF),
        ("dingbats", "딩뱃", 0x2700, 0x27BF),
        ("cjksym", "한중일 기호와 구두점", 0x3000, 0x303F),
        ("jamo", "한글 호환 자모", 0x3130, 0x318F),
        ("encl-cjk", "원·괄호 한글과 한자", 0x3200, 0x32FF),
        ("cjkcompat", "한중일 호환(단위)", 0x3300, 0x33FF),
        ("fullwidth", "반각·전각 형태", 0xFF00, 0xFFEF),
    };

    /// <summary>글자 영역 목록 — (표시명, key).</summary>
    public static List<(string, JsonNode)> CharAreaRows() =>
        CharAreas.Select(a => (a.Title, (JsonNode)JsonValue.Create(a.Key))).ToList();

    /// <summary>글자 영역의 글자들.
    /// 결합 부호·공백·구분자·제어·서식·사용자 정의 문자와 할당되지 않은 코드 지점은 뺀다(빈/제어 셀은 찍을 수 없다).</summary>
    public static List<string> CharsOf(string area)
    {
        // An unknown key yields the default tuple, whose Key is null, so the method returns an
        // empty list instead of throwing.
        var a = CharAreas.FirstOrDefault(x => x.Key == area);
        if (a.Key is null) return new();
        var xs = new List<string>();
        // The range is inclusive at both ends; for example, latin1 scans 0x00A0 through 0x00FF,
        // which is 96 code points.
        for (int cp = a.Start; cp <= a.End; cp++)
        {
            // Rune.IsValid rejects surrogate code points, on which new Rune would throw.
            if (!Rune.IsValid(cp)) continue;
            var cat = Rune.GetUnicodeCategory(new Rune(cp));
            // Filtering by category drops 0x00A0, a space separator, from latin1, while printable
            // symbols stay.
            if (cat is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark or UnicodeCategory.EnclosingMark
                or UnicodeCategory.SpaceSeparator or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator
                or UnicodeCategory.Control or UnicodeCategory.Surrogate or UnicodeCategory.Format
                or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned) continue;

            xs.Add(char.ConvertFromUtf32(cp));
        }
        return xs;
    }

    // MARK: – 한자

    private sealed record HanjaRs(string Char, int Radical, int Rest, int Total);

    /// <summary>
    /// LoadHanja replaces this list wholesale under Gate, and an empty list is what marks the hanja
    /// data as not yet loaded.
    /// </summary>
    private static List<HanjaRs> _rs = new();
    private static Dictionary<string, List<string>> _saegim = new();
    /// <summary>
    /// One lock covers both loading and the Family cache.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>부수 번호(1…214)별 획수.</summary>
    private static readonly int[] RadicalStrokes = BuildRadicalStrokes();

    private static int[] BuildRadicalStrokes()
    {
        // Index 0 is padding, so a radical number indexes the array directly.
        var xs = new List<int> { 0 };
        int[] by = { 6, 23, 31, 34, 23, 29, 20, 9, 11, 8, 6, 4, 4, 2, 1, 2, 1 };
        // Entry s of by is the number of consecutive radicals that have s+1 strokes, so radicals
        // 1–6 get 1 stroke and 7–29 get 2; the counts sum to 214.
        for (int s = 0; s < by.Length; s++) xs.AddRange(Enumerable.Repeat(s + 1, by[s]));
        return xs.ToArray(); // 1부수…214부수
    }

    /// <summary>부수(1…214) → 부수자(강희 부수 기호를 NFKC로 정규화한 글자).</summary>
    public static string RadicalChar(int r) => char.ConvertFromUtf32(0x2F00 + r - 1).Normalize(System.Text.NormalizationForm.FormKC);

    /// <summary>부수·획수 자료(hanja-rs.tsv)와 새김 사전(hanja-saegim.tsv)을 읽는다. 한 번만.</summary>
    public static bool LoadHanja(string dir) => LoadHanja(Path.Combine(dir, "hanja-rs.tsv"), Path.Combine(dir, "hanja-saegim.tsv"));

    /// <param name="saegimFile">새김 사전(<c>새김</c>, <c>한자</c> 탭 형식). 없으면 새김 검색은 빈 결과.</param>
    public static bool LoadHanja(string rsFile, string saegimFile)
    {
        lock (Gate)
        {
            // After a successful load, a second call returns true without rereading; after an
            // empty load, it tries again.
            if (_rs.Count > 0) return true;
            var rs = new List<HanjaRs>();
            var saegim = new Dictionary<string, List<string>>();
            try
            {
                foreach (var l in File.ReadLines(rsFile))
                {
                    if (l.Length == 0 || l[0] == '#') continue;
                    var f = l.Split('\t');
                    // A row needs the character, radical, remaining strokes and total strokes; a
                    // short line, a non-numeric field or a radical of zero or below is skipped
                    // silently.
                    if (f.Length < 4 || !int.TryParse(f[1], out int r) || r <= 0
                        || !int.TryParse(f[2], out int rest) || !int.TryParse(f[3], out int total)) continue;

                    rs.Add(new HanjaRs(f[0], r, rest, total));
                }
                // A missing meaning file is not an error, and Saegim then returns empty lists.
                if (File.Exists(saegimFile))
                {
                    foreach (var l in File.ReadLines(saegimFile))
                    {
                        if (l.Length == 0 || l[0] == '#') continue;
                        var f = l.Split('\t');
                        if (f.Length < 2 || f[0].Length == 0 || f[1].Length == 0) continue;
                        // Several characters can share one meaning, so each meaning key maps to a
                        // list.
                        if (!saegim.TryGetValue(f[0], out var ys)) saegim[f[0]] = ys = new();
                        if (!ys.Contains(f[1])) ys.Add(f[1]); // 같은 한자가 두 번 들지 않게 한다
                    }
                }
            }
            catch (IOException) { }
            // The fields are assigned only after reading ends; an IOException stops reading, but
            // the rows gathered before it are still stored.
            _rs = rs;
            _saegim = saegim;
            // Success depends only on the radical/stroke file, so the meaning dictionary may be
            // empty.
            return rs.Count > 0;
        }
    }

    /// <summary>코드 지점 순 키 = 문자열의 첫 스칼라. <c>string.CompareOrdinal</c>은 UTF-16 단위 비교라 보조 평면 한자를 바르게 정렬하지 못한다.</summary>
    private static int Cp(string s) => char.ConvertToUtf32(s, 0);

    /// <summary>
    /// True once at least one radical/stroke row has been loaded.
    /// </summary>
    public static bool HanjaLoaded => _rs.Count > 0;
    /// <summary>
    /// Lists every radical whose stroke count matches, labelled with its radical character and
    /// valued by its number; for example, 1 gives radicals 1–6, and a count outside 1–17 gives an
    /// empty list.
    /// </summary>
    public static List<(string, JsonNode)> Radicals(int strokes) =>
        Enumerable.Range(1, 214).Where(r => RadicalStrokes[r] == strokes).Select(r => (RadicalChar(r), (JsonNode)JsonValue.Create(r))).ToList();
    /// <summary>부수 + 나머지 획수.
    /// <paramref name="rest"/>가 0 이상이면 그 획수만 모아 보인다.</summary>
    public static List<string> ByRadical(int radical, int rest) =>
        _rs.Where(x => x.Radical == radical && (rest < 0 || x.Rest == rest)).OrderBy(x => x.Rest).ThenBy(x => Cp(x.Char)).Select(x => x.Char).ToList();
    /// <summary>총획수로 찾은 한자들(부수 순).</summary>
    public static List<string> ByTotal(int total) =>
        _rs.Where(x => x.Total == total).OrderBy(x => x.Radical).ThenBy(x => Cp(x.Char)).Select(x => x.Char).ToList();

    /// <summary>글자 모양의 일곱 언어 글꼴 이름을 모두 같은 글꼴로 채운다.</summary>
    internal static JsonObject FillFaceNames(JsonObject o, string f)
    {
        // Mutates the passed object in place and returns it, so callers can fill a fresh object in
        // one expression.
        foreach (var c in new[] { "Hangul", "Latin", "Hanja", "Japanese", "Other", "Symbol", "User" }) o["FaceName" + c] = f;
        return o;
    }

    /// <summary>새김으로 찾은 한자들 — 없으면 빈 목록.</summary>
    public static List<string> Saegim(string mean) => _saegim.GetValueOrDefault(string.Concat(mean.Where(c => !char.IsWhiteSpace(c)))) ?? new();

    // MARK: – 스타일 모음

    /// <summary>스타일 모음 — 본문 크기·글꼴, 개요 1…3 크기·글꼴, 줄 간격, 본문 들여쓰기, 개요 진하게, 개요 글자색.</summary>
    public sealed record StyleSet(string Name, double Body, string BodyFont, string HeadFont, double[] Head, int Line,
        double Indent = 0, bool Bold = true, string Color = null);

    /// <summary>
    /// StyleEdits multiplies the Body and Head sizes by 100, while Line is written to LineSpacing
    /// unchanged.
    /// </summary>
    public static readonly StyleSet[] StyleSets =
    {
        new("논문 1", 10, "함초롬바탕", "함초롬돋움", new double[] { 16, 13, 11 }, 180, 0, true, null),
        new("논문 2", 11, "함초롬바탕", "함초롬바탕", new double[] { 18, 14, 12 }, 200, 0, true, null),
        new("단행본", 10.5, "함초롬바탕", "함초롬바탕", new double[] { 20, 15, 12 }, 170, 0, true, null),
        new("보고서 1", 11, "함초롬돋움", "함초롬돋움", new double[] { 15, 13, 12 }, 160, 0, true, "#1A3380"),
        new("보고서 2", 12, "함초롬바탕", "함초롬돋움", new double[] { 16, 14, 12 }, 160, 10, true, null),
        new("신문", 9, "함초롬바탕", "함초롬돋움", new double[] { 24, 16, 12 }, 150, 0, true, null),
        new("편지글", 11, "함초롬바탕", "함초롬바탕", new double[] { 14, 12, 11 }, 180, 0, false, null),
        new("프레젠테이션", 18, "함초롬돋움", "함초롬돋움", new double[] { 32, 26, 22 }, 130, 0, true, "#CC4D1A"),
    };

    /// <summary>스타일 모음을 (스타일 이름, 글자 모양, 문단 모양) 편집으로 펼친다.</summary>
    public static IEnumerable<(string, JsonObject, JsonObject)> StyleEdits(StyleSet style)
    {
        // The base style and the body style get identical character settings, and only the body
        // style receives the left indent.
        foreach (var name in new[] { "바탕글", "본문" })
        {
            var para = new JsonObject { ["LineSpacing"] = style.Line };
            // Indent is scaled by 200, so 보고서 2 with Indent 10 gets LeftMargin 2000.
            if (name == "본문" && style.Indent > 0) para["LeftMargin"] = (int)Math.Round(style.Indent * 200);
            // Height is the size times 100, rounded, so 10.5 becomes 1050.
            yield return (name, FillFaceNames(new JsonObject { ["Height"] = (int)Math.Round(style.Body * 100) }, style.BodyFont), para);
        }
        // Produces one outline style per Head entry, named 개요 1 to 개요 3 for the three sizes each
        // set gives.
        for (int h = 0; h < style.Head.Length; h++)
        {
            var chr = FillFaceNames(new JsonObject { ["Height"] = (int)Math.Round(style.Head[h] * 100) }, style.HeadFont);
            // Bold is written as 1 or 0 instead of a JSON boolean.
            chr["Bold"] = style.Bold ? 1 : 0;
            if (style.Color is { } color) chr["TextColor"] = DialogBindings.ColorRef(color);
            // The first two levels get 1600 before and 800 after, and level 3 gets half of each.
            yield return ($"개요 {h + 1}", chr,
                new JsonObject { ["SpaceBefore"] = h < 2 ? 1600 : 800, ["SpaceAfter"] = h < 2 ? 800 : 400 });
        }
    }

    // MARK: – 열 값으로 그리는 리스트

    /// <summary>한 번 만든 리스트의 캐시(키 → 행).</summary>
    private static readonly Dictionary<string, List<(string, JsonNode)>> Memo = new();

    /// <summary>열 값으로 다른 리스트(키 <c>종류:값</c>)를 그린다 — <c>"chars:영역"</c>, <c>"radicals:획수"</c>,
    /// <c>"hanjaRad:부수:나머지"</c>, <c>"hanjaTotal:획수"</c>, <c>"saegim:새김"</c>, <c>"saegimHit:새김"</c>(사전에 있으면 그 새김 한 줄).
    /// 모르는 키는 <c>null</c>. 글자표·부수 목록은 늘, 한자류는 자료를 읽은 뒤에만 캐시한다.</summary>
    public static List<(string, JsonNode)>? Family(string key)
    {
        // Only the first colon separates kind from argument, so "hanjaRad:9:3" yields kind
        // hanjaRad and argument "9:3".
        int i = key.IndexOf(':');
        if (i < 0) return null;
        string kind = key.Substring(0, i), arg = key.Substring(i + 1);
        // Unknown kinds return null before the lock is taken, which differs from the empty list a
        // known kind gets for bad arguments.
        if (kind is not ("chars" or "radicals" or "hanjaRad" or "hanjaTotal" or "saegim" or "saegimHit")) return null;
        lock (Gate)
        {
            // A cache hit returns the same list instance as before, so every caller shares it.
            if (Memo.TryGetValue(key, out var hit)) return hit;
            // The default arm handles saegimHit: it returns the query itself as a single row when
            // that meaning maps to any characters.
            List<(string, JsonNode)> rows = kind switch
            {
                "chars" => Rows(CharsOf(arg)),
                "radicals" => int.TryParse(arg, out int strokes) ? Radicals(strokes) : new List<(string, JsonNode)>(),
                "hanjaRad" => arg.Split(':') is [var r, var n] && int.TryParse(r, out int radical) && int.TryParse(n, out int rest)
                    ? Rows(ByRadical(radical, rest)) : new List<(string, JsonNode)>(),
                "hanjaTotal" => int.TryParse(arg, out int total) ? Rows(ByTotal(total)) : new List<(string, JsonNode)>(),
                "saegim" => Rows(Saegim(arg)),
                _ => Saegim(arg).Count > 0
                    ? new List<(string, JsonNode)> { (arg, JsonValue.Create(arg)) }
                    : new List<(string, JsonNode)>(),
            };
            // Meaning lookups are never cached, and hanja lists are cached only after data has
            // loaded, so an empty result fetched before LoadHanja is not kept.
            if (kind is "chars" or "radicals" || (_rs.Count > 0 && kind is "hanjaRad" or "hanjaTotal"))
            {
                // Once the cache passes 2000 entries it is emptied entirely, which bounds its size
                // without evicting entries one by one.
                if (Memo.Count > 2000) Memo.Clear();
                Memo[key] = rows;
            }
            return rows;
        }
    }

    /// <summary>키로 리스트 행을 얻는 함수.</summary>
    public delegate List<(string, JsonNode)> RowsOf(string key);
}
