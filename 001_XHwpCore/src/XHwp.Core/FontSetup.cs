/*
 * Builds a CoreFonts instance plus a report of what went into it. Load creates both and calls
 * Build, which gathers font files from the installed office-suite roots, the OS and per-user font
 * folders, and a bundled font root. Each file is scanned into face descriptions through a per-run
 * memo and a persistent index, and the faces are registered. Build then saves the index and loads
 * the optional HFT set, FontMap.dat and fontinfo.dat from the discovered roots. Last, it loads a
 * compat substitution map that has been rewritten to twins on this PC and merged with remote and
 * user mappings.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace XHwp.Core;

/// <summary>
/// 글꼴 준비: 한/글 설치 글꼴(Hancom), OS·사용자 글꼴, 동봉 글꼴(fonts/)을 찾아 CoreFonts에 올리고
/// HFT·FontMap.dat·fontinfo.dat·Compat 매핑을 적용한다.
/// 글꼴 스캔 결과는 공유 캐시(LocalApplicationData\IxladexOffice\Cache\font-index.json)에 둔다.
/// </summary>
public sealed class FontSetup
{
    public int FilesScanned { get; private set; }
    public int FacesAdded { get; private set; }
    public int FacesSkipped { get; private set; }
    public uint HftFaces { get; private set; }
    public string? FontMapPath { get; private set; }
    public string? FontInfoPath { get; private set; }
    public string? FontRoot { get; private set; }
    /// <summary>“현재 폰트 설정” 표시용 voca-fonts 설치 상태 (Catalog.HostJson)</summary>
    public FontCatalog? Catalog { get; private set; }
    /// <summary>
    /// Filled on the first read of StatusCatalogJson. While Catalog is null the result is null, so
    /// ??= runs the lookup again on every read.
    /// </summary>
    string? _statusJson;
    public string? StatusCatalogJson =>
        _statusJson ??= Catalog?.HostJson(FontRoot);

    /// <summary>
    /// 적용된 Compat 매핑 항목 수 (LoadCompatMap 결과).
    /// </summary>
    public uint CompatEntries { get; private set; }
    /// <summary>
    /// Windows 모드에서 rewrite된 Compat 매핑 (set_custom_substitutions 원본 텍스트).
    /// </summary>
    public string? CompatMap { get; private set; }

    public static (CoreFonts fonts, FontSetup report) Load(
        Options? options = null)
    {
        options ??= new Options();
        var report = new FontSetup();
        var fonts = new CoreFonts();
        report.Build(fonts, options);
        return (fonts, report);
    }

    private void Build(
        CoreFonts fonts,
        Options o)
    {
        // Either flag drops the suite roots. Only OnlyBundled also skips the OS and user folders
        // below, so NoHancom alone still loads OS fonts.
        bool bundledOnly = o.NoHancom || o.OnlyBundled;
        var roots = bundledOnly ? [] : HancomRoots();
        // An explicit Options.FontRoot wins over the environment variable and the directory search
        // in FindFontRoot.
        FontRoot = o.FontRoot ?? FindFontRoot();
        Catalog = o.Catalog ? FontCatalog.Load(FontRoot) : null;
        var cache = FontIndexCache.Open();

        var hancom = new List<string>();
        foreach (var r in roots)
        {
            Directories.Add(Path.Combine(r, "TTF"));
            Walk(Path.Combine(r, "TTF"), hancom);
        }

        // Returns false as soon as any family name matches one of the listed substrings or
        // prefixes, and such faces are counted in FacesSkipped. A face whose families list is
        // empty passes, because Any over an empty list is false.
        bool OnWindowsProfile(List<string> families) =>
            !families.Any(f =>
            {
                var l = f.ToLowerInvariant();
                return l.Contains("nanum") || f.Contains("나눔")
                    || l.StartsWith("apple") || l.StartsWith(".sf") || l.StartsWith("sf pro") || l.StartsWith("sf mono");
            });

        var userOnly = new List<string>();    // OS·사용자 글꼴
        if (!o.OnlyBundled)
        {
            // Falls back to a fixed default system folder when WINDIR is unset. The LOCALAPPDATA
            // folders are skipped when that variable is missing.
            var winDir = Environment.GetEnvironmentVariable("WINDIR") ?? @"C:\Windows";
            var local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            var userLoc = new[]
            {
                Path.Combine(winDir, "Fonts"),
                local == null ? null : Path.Combine(local, "Microsoft", "Windows", "Fonts"),
                local == null ? null : Path.Combine(local, "Microsoft", "FontCache", "4", "CloudFonts"),
            };
            foreach (var p in userLoc)
                if (p != null) { Directories.Add(p); Walk(p, userOnly); }
        }

        var extra = new List<string>();
        if (Catalog != null)
        {
            // OS·한/글 글꼴이 이미 덮는 패밀리를 모은다
            var coveredFams = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Scan memoizes by path, so the faces read here are reused by the registration pass
            // below without a second scan.
            foreach (var p in userOnly.Concat(hancom))
                foreach (var face in Scan(cache, p))
                    foreach (var fam in Families(face))
                        coveredFams.Add(fam);
            // Windows 모드 — PC에 대체 글꼴이 있으면 동봉 파일 대신 매핑을 재작성한다
            foreach (var e in Catalog.Entries.Where(e => e.Bundled))
            {
                // When a twin family is already installed, each family of the entry is mapped to
                // it and none of the entry's bundled files are added. RewriteMapping later uses
                // these pairs.
                if (FontCatalog.WindowsTwin(e, coveredFams) is { } win)
                {
                    foreach (var f in e.Families) WindowsTwins[f] = win;
                    continue;
                }
                // Without a font root no bundled file can be located. The user font directory
                // below is still walked.
                if (FontRoot == null) continue;
                foreach (var file in e.Files)
                {
                    if (!Catalog.Allowed(file.Path)) continue;
                    // Catalog paths use '/' separators, which are converted to the platform
                    // separator before the existence check.
                    var p = Path.Combine(FontRoot, file.Path.Replace('/', Path.DirectorySeparatorChar));
                    if (File.Exists(p)) extra.Add(p);
                }
            }
            Directories.Add(FontCatalog.UserFontDir);
            Walk(FontCatalog.UserFontDir, extra);
        }
        else if (FontRoot != null)
        {
            // Without a catalog, every font under the compat and free subfolders is taken, with no
            // per-file filtering.
            foreach (var sub in new[] { "compat", "free" })
            {
                Directories.Add(Path.Combine(FontRoot, sub));
                Walk(Path.Combine(FontRoot, sub), extra);
            }
        }

        // 같은 파일이 여러 경로로 잡혀도 한 번만 읽도록 전체 경로로 거른다.
        string Canonical(string p) { try { return Path.GetFullPath(p); } catch { return p; } }
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Order is suite, then bundled or extra, then OS and user. Duplicates are compared
        // case-insensitively on the full path, so the first occurrence wins. If GetFullPath
        // throws, the raw string is compared instead.
        var files = hancom.Concat(extra).Concat(userOnly).Where(f => seen.Add(Canonical(f))).ToList();
        foreach (var f in files)
        {
            var face = Scan(cache, f);
            // Files that yield no faces, whether unreadable, corrupt or missing, are not counted
            // in FilesScanned.
            if (face.Count == 0) continue;
            FilesScanned++;
            foreach (var s in face)
            {
                // A missing "families" key becomes an empty list, and null entries become "".
                var families = s["families"]?.AsArray().Select(x => (string?)x ?? "").ToList()
                    ?? new List<string>();
                if (!OnWindowsProfile(families))
                { FacesSkipped++; continue; }
                // Only a non-null index from AddFaceInfo counts as added. Missing fields default
                // to index 0, weight 400 and non-italic, and the family is the first listed name
                // or "".
                if (fonts.AddFaceInfo(f, s.ToJsonString()) is { } idx)
                {
                    FacesAdded++;
                    Faces[idx] = new(f, (uint?)s["index"] ?? 0, (int?)s["weight"] ?? 400,
                        (bool?)s["italic"] ?? false, families.FirstOrDefault() ?? "");
                }
            }
        }

        // Save writes only the entries hit or produced in this run, so indexes for fonts no longer
        // present are dropped.
        cache.Save();

        // HFT 한 벌 — 끈다: XHWP_HFT=0.
        if (!bundledOnly && HftEnabled())
            foreach (var root in roots)
            {
                // Searches each root up to three levels deep. The first root that has FontList.lst
                // supplies the HFT directory, and the break keeps it to a single set.
                var list = FindFile(root, "FontList.lst", 3);
                if (list == null) continue;
                HftFaces = fonts.AddHftDir(Path.GetDirectoryName(list)!);
                break;
            }

        foreach (var root in roots)
        {
            // FontMap.dat is loaded from every root visited. The loop stops only at the first root
            // holding fontinfo.dat, and FontMapPath keeps the last map found.
            var map = FindFile(root, "FontMap.dat", 3);
            if (map != null)
            {
                FontMapPath = map;
                fonts.LoadFontMap(File.ReadAllBytes(map));
            }
            var info = FindFile(root, "fontinfo.dat", 3);
            if (info != null)
            {
                FontInfoPath = info;
                fonts.LoadFontInfo(File.ReadAllBytes(info));
                break;
            }
        }

        // 동봉 Compat 매핑
        if (FontRoot != null && File.Exists(Path.Combine(FontRoot, "compat", "MAPPING.tsv")))
        {
            // Windows 모드: 매핑을 PC의 대체 글꼴 이름으로 재작성
            CompatMap = FontCatalog.RewriteMapping(
                File.ReadAllText(Path.Combine(FontRoot, "compat", "MAPPING.tsv")), WindowsTwins);
            if (o.Catalog)
            {
                // 원격 매핑을 동봉 MAPPING보다 앞세운다: 첫 일치가 이김.
                CompatMap = RemoteMapping.Merge(CompatMap, RemoteMapping.Kept());
                RemoteMapping.RefreshSoon();
                // 사용자 폰트: 맨 앞에 놓는다(최우선)
                CompatMap = CustomFonts.Merge(CompatMap, CustomFonts.Kept());
            }
            // Reached only when MAPPING.tsv exists. Otherwise CompatEntries stays 0 and CompatMap
            // stays null.
            CompatEntries = fonts.LoadCompatMap(CompatMap);
        }

    }

    /// <summary>
    /// Per-run memo keyed case-insensitively by path. Failures are stored as empty lists, so a
    /// broken file is attempted only once.
    /// </summary>
    readonly Dictionary<string, List<JsonNode>> _scanned = new(StringComparer.OrdinalIgnoreCase);

    List<JsonNode> Scan(FontIndexCache cache, string f)
    {
        if (_scanned.TryGetValue(f, out var cached)) return cached;
        var res = new List<JsonNode>();
        try
        {
            var fi = new FileInfo(f);
            if (fi.Exists)
            {
                // On a key miss the file is scanned and the result stored. Put hands back its
                // argument, so a null scan leaves nothing cached and yields an empty list.
                var j = cache.Get(f, fi) ?? cache.Put(f, fi, CoreFonts.ScanFile(f));
                if (j != null)
                    res = JsonNode.Parse(j)!.AsArray().Where(x => x != null).Select(x => x!).ToList();
            }
        }
        catch { /* 손상 폰트는 건너뛴다 */ }
        return _scanned[f] = res;
    }

    static IEnumerable<string> Families(JsonNode face)
        => face["families"]?.AsArray().Select(x => (string?)x ?? "") ?? [];

    /// <summary>
    /// Recurses without a depth limit and silently skips unreadable directories. Ordinal sorting
    /// keeps the file order, and therefore face registration order, stable between runs.
    /// </summary>
    static void Walk(string dir, List<string> outFiles)
    {
        string[] entries;
        try { entries = Directory.GetFileSystemEntries(dir); }
        catch { return; }
        Array.Sort(entries, StringComparer.Ordinal);
        foreach (var d in entries)
        {
            if (Directory.Exists(d)) { Walk(d, outFiles); continue; }
            var ext = Path.GetExtension(d).ToLowerInvariant();
            // Matched after lowercasing, so ".TTF" and ".ttf" are treated the same.
            if (ext is ".ttf" or ".otf" or ".ttc" or ".otc")
                outFiles.Add(d);
        }
    }

    /// <summary>
    /// 글꼴 스캔 결과 캐시. (path, mtime, size)가 키이므로 무효화가 저절로 된다.
    /// </summary>
    sealed class FontIndexCache
    {
        /// <summary>공유 경로(LocalApplicationData\IxladexOffice\Cache\font-index.json).</summary>
        readonly string _path;
        /// <summary>
        /// Entries read from disk at Open. They are consulted but never saved directly.
        /// </summary>
        readonly Dictionary<string, string> _map;
        /// <summary>
        /// Entries hit or produced in this run. This is the only content Save writes back.
        /// </summary>
        readonly Dictionary<string, string> _used = new();

        FontIndexCache(string path, Dictionary<string, string> map)
        { _path = path; _map = map; }

        static string SharedCacheJson() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "IxladexOffice", "Cache", "font-index.json");

        public static FontIndexCache Open()
        {
            var path = SharedCacheJson();
            var oldDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "xHwp");
            // The old index is migrated before reading, so its entries are found under the shared
            // path.
            MoveOld(Path.Combine(oldDir, "font-index.json"), path);
            var map = new Dictionary<string, string>();
            try
            {
                map = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new();
            }
            catch { /* 캐시 없음/손상 — 새로 짓는다 */ }
            return new FontIndexCache(path, map);
        }

        /// <summary>예전 캐시(%LOCALAPPDATA%\xHwp)를 공유 경로로 옮긴다 — 재스캔이 필요 없게.</summary>
        static void MoveOld(string oldFile, string path)
        {
            try
            {
                if (!File.Exists(oldFile)) return;
                // If a shared index already exists, the old file is deleted without copying. Its
                // folder is removed only when left empty.
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.Copy(oldFile, path);
                }
                File.Delete(oldFile);
                var d = Path.GetDirectoryName(oldFile)!;
                if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d);
            }
            catch { /* 이사는 실패해도 조용히 넘어간다 — 재스캔으로 회복 */ }
        }

        /// <summary>
        /// Produces "path|ticks|length". Touching or resizing a font changes the key, so the old
        /// entry misses and is not carried into _used.
        /// </summary>
        static string Key(string f, FileInfo fi) => $"{f}|{fi.LastWriteTimeUtc.Ticks}|{fi.Length}";

        public string? Get(string f, FileInfo fi)
        {
            var k = Key(f, fi);
            if (!_map.TryGetValue(k, out var json)) return null;
            _used[k] = json;  // 사용한 것만 남긴다 — 파일 목록이 바뀌면 캐시도 따라간다
            return json;
        }

        public string? Put(string f, FileInfo fi, string? json)
        {
            if (json != null) _used[Key(f, fi)] = json;
            return json;
        }

        /// <summary>
        /// Overwrites the whole index with _used. Entries loaded but not used in this run are lost.
        /// </summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(_used));
            }
            catch { /* 캐시 저장 실패는 치명적이지 않다 */ }
        }
    }

    /// <summary>
    /// Records every directory queued for walking, including ones that do not exist. It can contain
    /// duplicates.
    /// </summary>
    public List<string> Directories { get; } = [];
    /// <summary>
    /// Windows 모드: Compat 패밀리 → OS 폰트 대체 패밀리.
    /// </summary>
    public Dictionary<string, string> WindowsTwins { get; } = new();
    public Dictionary<uint, FaceMeta> Faces { get; } = new();
    public readonly record struct FaceMeta(string Path, uint Index, int Weight, bool Italic, string Family);

    public sealed class Options
    {
        public bool OnlyBundled { get; init; }
        public bool NoHancom { get; init; }
        public string? FontRoot { get; init; }
        public bool Catalog { get; init; }
    }

    // ───────── 탐색 ─────────

    public static List<string> HancomRoots()
    {
        var list = new List<string>();
        var env = Environment.GetEnvironmentVariable("XHWP_HANCOM_ROOT");
        // Semicolon-separated, with empty segments dropped. These roots are used as given, with no
        // check for a TTF folder.
        if (env != null) list.AddRange(env.Split(';', StringSplitOptions.RemoveEmptyEntries));

        // Combines three program-files variables with three vendor folder spellings. On a
        // case-insensitive file system two spellings can name the same folder, and the final
        // Distinct merges the repeats.
        var pf = new[] { "ProgramFiles(x86)", "ProgramFiles", "ProgramW6432" }
            .Select(Environment.GetEnvironmentVariable).Where(v => v != null).Distinct()
            .SelectMany(p => new[] { "Hnc", "HNC", "Hancom" }.Select(d => Path.Combine(p!, d)))
            .Where(Directory.Exists);
        foreach (var hnc in pf)
            // 한/글은 `<root>/Shared/{TTF,FontList.lst}`에 산다 — 깊이 4까지 Shared를 찾는다.
            FindShared(hnc, 0, list);

        // 같은 경로가 여러 번 잡힐 수 있어 하나로 합친다
        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Depth runs from 0 to 4, so the search goes up to five directory levels below the start. Once
    /// a matching Shared folder is found, it is not searched further.
    /// </summary>
    static void FindShared(string d, int depth, List<string> outDirs)
    {
        if (depth > 4) return;
        string[] subs;
        try { subs = Directory.GetDirectories(d); }
        catch { return; }
        Array.Sort(subs, StringComparer.Ordinal);
        foreach (var sd in subs)
        {
            if (Path.GetFileName(sd).Equals("shared", StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(Path.Combine(sd, "TTF")))
            { outDirs.Add(sd); continue; }
            FindShared(sd, depth + 1, outDirs);
        }
    }

    /// <summary>
    /// Files at the current level are checked before any subdirectory. With depth 3,
    /// root/a/b/c/name is still found, because c is visited at depth 0 and only its files are
    /// checked.
    /// </summary>
    static string? FindFile(string root, string name, int depth)
    {
        string[] dirs;
        try { dirs = Directory.GetFileSystemEntries(root); }
        catch { return null; }
        Array.Sort(dirs, StringComparer.Ordinal);
        foreach (var d in dirs)
            if (File.Exists(d) && Path.GetFileName(d).Equals(name, StringComparison.OrdinalIgnoreCase))
                return d;
        if (depth == 0) return null;
        foreach (var d in dirs)
            if (Directory.Exists(d) && FindFile(d, name, depth - 1) is { } f) return f;
        return null;
    }

    /// <summary>
    /// The environment value is returned without any existence check. The upward walk starts at the
    /// base directory itself and requires both fonts/compat and a sibling core folder.
    /// </summary>
    static string? FindFontRoot()
    {
        var env = Environment.GetEnvironmentVariable("XHWP_FONT_ROOT");
        if (env != null) return env;
        var dir = AppContext.BaseDirectory;
        if (Directory.Exists(Path.Combine(dir, "fonts", "compat"))) return Path.Combine(dir, "fonts");
        for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
        {
            var fr = Path.Combine(d.FullName, "fonts");
            if (Directory.Exists(Path.Combine(fr, "compat")) && Directory.Exists(Path.Combine(d.FullName, "core")))
                return fr;
        }

        return null;
    }

    /// <summary>
    /// HFT 한 벌의 로드 여부를 정한다. 우선순위: 환경변수(XHWP_HFT=1이면 켬, 다른 값이면 끔)
    ///  → HKCU\Software\HNC\Hwp 아래(하위 키 포함)의 UseHFTFont=1 → 기본 off.
    /// </summary>
    public static bool HftEnabled()
    {
        var env = Environment.GetEnvironmentVariable("XHWP_HFT");
        // Any set value other than "1", including an empty one, disables HFT and skips the
        // registry lookup.
        if (env != null) return env == "1";
        using var key = Registry.CurrentUser.OpenSubKey(@"Software\HNC\Hwp");
        return key != null && FindValue(key, "UseHFTFont", 6);
    }

    /// <summary>
    /// Only an integer value equal to 1 counts, so a string "1" does not match. The search descends
    /// up to six subkey levels, and each opened subkey is disposed after it is checked.
    /// </summary>
    static bool FindValue(RegistryKey k, string name, int depth)
    {
        if (k.GetValue(name) is int v && v == 1) return true;
        if (depth == 0) return false;
        foreach (var sub in k.GetSubKeyNames())
        {
            using var sk = k.OpenSubKey(sub);
            if (sk != null && FindValue(sk, name, depth - 1)) return true;
        }
        return false;
    }
}
