using System.Text.Json.Nodes;

namespace XHwp.Core;

/// <summary>
/// 앱에 동봉한 글꼴 목록. 글꼴 루트의 catalog.json 하나에서 읽는다:
/// <c>{"fonts": [{"families": [...], "bundled": true, "files": [{"path": "compat/a.ttf"}], "windows": [...]}]}</c>.
/// 파일 경로는 글꼴 루트 기준이고, windows는 PC에 있으면 동봉 파일 대신 쓸 대체 패밀리다.
/// </summary>
public sealed class FontCatalog
{
    public const string FileName = "catalog.json";

    public sealed record FontFile(string Path);
    public sealed record Entry(bool Bundled, List<string> Families, List<FontFile> Files, List<string> Windows);

    public List<Entry> Entries { get; } = [];

    /// <summary>사용자별 글꼴 폴더(LocalApplicationData\IxladexOffice\fonts).</summary>
    public static string UserFontDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IxladexOffice", "fonts");

    /// <summary>루트가 없거나 catalog.json이 없으면 null.</summary>
    public static FontCatalog? Load(string? root)
    {
        if (root == null) return null;
        var path = Path.Combine(root, FileName);
        // A missing file returns null, but malformed JSON throws from JsonNode.Parse.
        if (!File.Exists(path)) return null;
        var cat = new FontCatalog();
        static List<string> Names(JsonNode? n) =>
            n?.AsArray().Select(x => (string?)x ?? "").Where(x => x.Length > 0).ToList() ?? [];
        foreach (var f in JsonNode.Parse(File.ReadAllText(path))?["fonts"]?.AsArray() ?? [])
        {
            if (f is not JsonObject o) continue;
            var files = o["files"]?.AsArray().Select(x => (string?)x?["path"] ?? "")
                .Where(x => x.Length > 0).Select(x => new FontFile(x)).ToList() ?? [];
            // A missing "bundled" reads as false, and empty or non-string names are dropped.
            cat.Entries.Add(new((bool?)o["bundled"] ?? false, Names(o["families"]), files, Names(o["windows"])));
        }
        return cat;
    }

    /// <summary>“현재 폰트 설정” 표시용: 항목마다 패밀리, 동봉 여부, 파일이 모두 루트 아래 있는지.</summary>
    public string HostJson(string? root) => new JsonArray(Entries.Select(e => (JsonNode)new JsonObject
    {
        // An entry with no files never counts as installed. Catalog paths use '/' and are
        // converted before the check.
        ["families"] = new JsonArray(e.Families.Select(f => (JsonNode)f!).ToArray()),
        ["bundled"] = e.Bundled,
        ["installed"] = root != null && e.Files.Count > 0 && e.Files.All(f =>
            File.Exists(Path.Combine(root, f.Path.Replace('/', Path.DirectorySeparatorChar)))),
    }).ToArray()).ToJsonString();

    /// <summary>PC 글꼴이 덮는 첫 Windows 대체 패밀리. 없으면 null.</summary>
    public static string? WindowsTwin(Entry e, ISet<string> covered) =>
        e.Windows.FirstOrDefault(covered.Contains);

    /// <summary>목록에 실린 파일인가.</summary>
    public bool Allowed(string path) =>
        Entries.Any(e => e.Files.Any(f => f.Path == path));

    /// <summary>대상 패밀리가 twins의 키인 map 행은 대체 패밀리를 대상으로 삼는다. 다른 행은 그대로.</summary>
    public static string RewriteMapping(string mappingTsv, IReadOnlyDictionary<string, string> twins)
    {
        if (twins.Count == 0) return mappingTsv;
        var lines = mappingTsv.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            // The '\r' is kept per line, so CRLF text comes back with its line endings intact.
            var cr = lines[i].EndsWith('\r');
            var c = lines[i].TrimEnd('\r').Split('\t');
            // Only the fourth column is replaced. Rows with fewer than four fields, or not
            // starting with "map", pass through unchanged.
            if (c.Length < 4 || c[0] != "map" || !twins.TryGetValue(c[3], out var twin)) continue;
            c[3] = twin;
            lines[i] = string.Join('\t', c) + (cr ? "\r" : "");
        }
        return string.Join('\n', lines);
    }
}
