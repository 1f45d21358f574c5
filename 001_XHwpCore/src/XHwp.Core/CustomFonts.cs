using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace XHwp.Core;

/// <summary>한컴 폰트 요청을 XC 참가작 폰트로 바꾸는 상태 관리.
///
/// 한컴은 배포 문서에 "바탕"·"굴림"·맑은고딕을 박아 보낸다. 서버가 목록에 올린 글꼴만
/// 내려받고, 오프라인이면 앱 기본 치환대로 동작한다.
///
/// 갱신 실패는 앱을 막지 않는다 — 직전 세트가 남는다. 받는 걸 둘로 쪼개 두었다:
///   - HTTP/파일 입출력 (RefreshIfDue — 실패해도 직전 세트를 유지한다)
///   - 세트 구성 (Merge)
/// manifest 응답이 MAPPING.tsv 본문을 싣는다. 여기는 그 값을 적용만 한다.
/// </summary>
public static class CustomFonts
{
    static int _inFlight; // 갱신은 한 번에 하나만 돌린다

    /// <summary>설치된 글꼴.</summary>
    public static string Dir => Path.Combine(FontCatalog.UserFontDir, "custom");
    static string MapPath => Path.Combine(Dir, "MAPPING.tsv");
    static string StampPath => Path.Combine(Dir, ".fetched"); // 마지막 확인 시각

    /// <summary>글꼴명은 공백·대소문자 차이가 많다 — 비교는 공백을 걷어내고 소문자로 맞춘다.</summary>
    static string Key(string name)
        => new string(name.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();

    /// <summary>마지막으로 적은 매핑 본문. 없거나 읽지 못하면 null.</summary>
    public static string? Kept()
    {
        try { return File.Exists(MapPath) ? File.ReadAllText(MapPath) : null; }
        catch (IOException) { return null; }
    }

    /// <summary>분산에 실린 훈트 글꼴 맵(app)에 받은 XC 참가작 매핑(kept)을 더한다.</summary>
    public static string Merge(string app, string kept)
    {
        if (string.IsNullOrEmpty(kept)) return app; // 갱신 전에는 그대로
        var have = new HashSet<(string, string)>();
        // Only app rows with at least four fields claim a name. A kept row must have exactly four
        // fields, target "*" and an "XC " family, and its name is keyed as in Key, so "Foo Bar"
        // becomes "foobar".
        foreach (var l in app.Split('\n'))
        {
            var f = l.TrimEnd('\r').Split('\t');
            if (f.Length >= 4 && f[0] == "map") have.Add((Key(f[1]), f[2])); // 번들에 맡긴 행이 우선한다
        }
        var sb = new StringBuilder(app);
        if (!app.EndsWith('\n')) sb.Append('\n'); // 앱의 마지막 줄이 닫히지 않아도 첫 XC 행이 합쳐지지 않게
        int added = 0;
        foreach (var l in kept.Split('\n'))
        {
            var f = l.TrimEnd('\r').Split('\t');
            if (f.Length == 4 && f[0] == "map" && f[2] == "*" && f[3].StartsWith("XC ", StringComparison.Ordinal)
                && have.Add((Key(f[1]), f[2]))) // 합치기도 키로 — 이미 있는 이름은 떨군다
            { sb.Append(string.Join('\t', f)).Append('\n'); added++; }
        }
        // When nothing was added, app itself is returned, so the output equals the input text.
        if (added <= 0) return app;
        return sb.ToString();
    }

    /// <summary>/v1/fonts/custom/&lt;sha&gt;/&lt;파일&gt; → (sha, 파일)</summary>
    public static (string, string)? Parse(string path)
    {
        const string pre = "/v1/fonts/custom/";
        if (!path.StartsWith(pre, StringComparison.Ordinal)) return null;
        var seg = path[pre.Length..].Split('/');
        // The sha is 1–40 hex digits and the file name allows only a–z, 0–9, '-' and '.', so
        // neither part can contain a path separator.
        if (seg.Length != 2 || seg[0] is not { Length: > 0 and <= 40 } || !seg[0].All(Uri.IsHexDigit)) return null;
        var file = seg[1];
        if (!file.StartsWith("xc-", StringComparison.Ordinal) || !(file.EndsWith(".otf", StringComparison.Ordinal) || file.EndsWith(".ttf", StringComparison.Ordinal)) || !file.All(c =>
            c is >= 'a' and <= 'z' || c is >= '0' and <= '9' or '-' or '.')) return null;
        // For example, "/v1/fonts/custom/ab12/xc-foo.ttf" gives ("ab12", "xc-foo.ttf").
        return (seg[0], file);
    }

    /// <summary>manifest + 미존재 파일만 받는다 — 캐시 경로는 해시가 경로에 들어가므로 눌어붙지 않는다.
    /// 반환: 새 파일 수(파일은 그대로이고 매핑만 바뀌면 1).</summary>
    public static async Task<int> RefreshIfDue(string server, bool missing)
    {
        if (string.IsNullOrEmpty(server)) return 0;
        // Only https, or plain http to a loopback host, is contacted. Any other server returns 0
        // without making a request.
        if (!server.StartsWith("https://", StringComparison.Ordinal) &&
            !server.StartsWith("http://127.0.0.1", StringComparison.Ordinal) &&
            !server.StartsWith("http://localhost", StringComparison.Ordinal)) return 0;
        try
        {
            if (File.Exists(StampPath))
                // 빠진 글꼴이 있으면 10분, 아니면 하루에 한 번만 확인한다.
                if (DateTime.UtcNow - File.GetLastWriteTimeUtc(StampPath) < (missing ? TimeSpan.FromMinutes(10) : TimeSpan.FromDays(1))) return 0;
        }
        catch (IOException) { return 0; }
        // 동시에 하나만 — 같은 글꼴을 두 번 받아 하나가 제자리 쓰기 중에 지워지는 경주를 막는다.
        if (Interlocked.Exchange(ref _inFlight, 1) == 1) return 0;
        try
        {
            using var http = new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(60) };
            var root = server.TrimEnd('/');
            // The manifest has its own 5-second cap. Each font download runs under the client's
            // 60-second timeout.
            var mj = await http.GetStringAsync(root + "/v1/fonts/custom/manifest").WaitAsync(TimeSpan.FromSeconds(5));
            var man = JsonNode.Parse(mj);
            Directory.CreateDirectory(Dir);
            // The stamp is written only after the manifest has parsed, so a failed manifest fetch
            // does not start a new wait.
            File.WriteAllText(StampPath, ""); // 시도했다는 기록 — 실패도 같은 주기로 묶인다

            var want = new Dictionary<string, (string Url, long Size, List<string> Families)>(StringComparer.Ordinal);
            foreach (var f in man?["files"]?.AsArray() ?? [])
            {
                if ((string?)f?["path"] is not string p || Parse(p) is not (var sha, var file)) continue;
                // 이름은 "이 파일이 제공하는 글꼴명"이다 — 파일명에서 유도하지 않는다.
                var fams = f?["faces"]?.AsArray().SelectMany(x => (x?["families"]?.AsArray() ?? []).Select(x => (string?)x ?? "")).Where(x => x.Length > 0).ToList() ?? [];
                // Keys look like "ab12-xc-foo.ttf", and a repeated path overwrites the earlier
                // entry. A missing size becomes 0, which turns off the size checks below.
                want[sha + "-" + file] = (p, (long?)f?["size"] ?? 0, fams);
            }
            int added = 0;
            foreach (var (key, (url, size, _)) in want)
            {
                var dest = Path.Combine(Dir, key);
                if (File.Exists(dest) && (size == 0 || new FileInfo(dest).Length == size)) continue;
                var bytes = await http.GetByteArrayAsync(root + url);
                // A body under 12 bytes is dropped without being written.
                if (bytes.Length < 12) continue;
                if (size > 0 && bytes.Length != size) continue; // 목록의 크기와 다르면 버린다
                // Writing to ".part" and then moving it over the target means the final name never
                // holds a half-written file.
                await File.WriteAllBytesAsync(dest + ".part", bytes);
                File.Move(dest + ".part", dest, true);
                added++;
            }
            // 목록에서 빠진 파일은 지운다.
            foreach (var p in Directory.GetFiles(Dir))
            {
                var n = Path.GetFileName(p);
                // Leftover ".part" and ".tmp" files are not in want either, so this pass removes
                // them as well.
                if (n != "MAPPING.tsv" && n != ".fetched" && !want.ContainsKey(n))
                { try { File.Delete(p); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            }
            // 실제로 남아 있는 파일의 글꼴명만 매핑 대상이 된다 — 파일 없는 행이 유령을 부르지 않도록
            // 같은 응답에서 유도한다.
            var installedFamilies = want.Where(kv => File.Exists(Path.Combine(Dir, kv.Key)))
                .SelectMany(kv => kv.Value.Families).ToHashSet(StringComparer.Ordinal);
            var sb = new StringBuilder();
            foreach (var l in ((string?)man?["mapping"] ?? "").Split('\n'))
            {
                var f = l.TrimEnd('\r').Split('\t'); // 실린 행은 이 응답의 파일 집합으로 다시 검증한다
                // A row is kept only if its target family comes from a file present now and its
                // name is 1–64 characters with no control characters.
                if (f.Length == 4 && f[0] == "map" && f[2] == "*" && installedFamilies.Contains(f[3]) && f[1] is { Length: > 0 and <= 64 })
                if (!f[1].Any(char.IsControl)) sb.Append(string.Join('\t', f)).Append('\n');
            }
            var text = sb.ToString();
            // 세트가 같으면 쓰지 않는다 — 쓰면 앱의 변화 감지가 불필요한 재생성으로 뛴다.
            var kept = Kept();
            // The first run with an empty mapping writes an empty file but still reports 0.
            if (kept != text)
            {
                await File.WriteAllTextAsync(MapPath + ".tmp", text);
                File.Move(MapPath + ".tmp", MapPath, true);
                // 행만 늘어난 경우(서버가 새 이름을 보냈는데 파일은 이미 설치돼 있었던 경우)도, 행이 모두 빠진 경우도 세트 변경이다
                if (added == 0 && (text.Length > 0 || !string.IsNullOrEmpty(kept))) added = -1;
            }
            // The result is the download count, or 1 when only the mapping changed. It is 0 when
            // nothing changed or anything threw.
            return added == -1 ? 1 : added;
        }
        catch (Exception) { return 0; }
        finally { Interlocked.Exchange(ref _inFlight, 0); }
    }
}
