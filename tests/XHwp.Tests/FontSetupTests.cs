/*
 * Builds throwaway font trees on disk, points environment variables at them, and checks four
 * things. First, FontSetup.Load with its catalog. Second, fetching custom fonts from a local HTTP
 * server. Third and fourth, the text merges of custom and remote mapping rows. Mapping text is
 * tab-separated rows: "file\t<family>" declares a face, and "map\t<name>\t*\t<family>" maps a font
 * name to a family. The custom font folder is cleared first, so each test starts with no fetched
 * fonts. The load test edits the scan cache and loads a second time.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using XHwp.Core;

namespace XHwp.Tests;

/// <summary>Font setup with its catalog, remote and custom mappings.</summary>
public class FontSetupTests
{
    /// <summary>
    /// Writes text to root/path, creating any missing folders, and returns the full path.
    /// </summary>
    static string Write(string root, string path, string text)
    {
        var full = Path.Combine(root, path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
        return full;
    }

    /// <summary>
    /// Deletes the custom font folder and everything in it, if it exists.
    /// </summary>
    static void ClearCustom() { if (Directory.Exists(CustomFonts.Dir)) Directory.Delete(CustomFonts.Dir, true); }

    [Fact]
    public void LoadWithTheCatalogRegistersFacesAndRewritesTheMapping()
    {
        ClearCustom();
        var fontRoot = Directory.CreateTempSubdirectory("xhwp-fonts").FullName;
        // Two bundled families, each with a Windows twin. Only "HY Gothic" is present under the
        // shared folder; "Missing" is not.
        Write(fontRoot, "catalog.json", """
            {"fonts": [{"families": ["XC Serif"], "bundled": true, "files": [{"path": "compat/xc-serif.ttf"}], "windows": ["HY Gothic"]},
                       {"families": ["XC Sans"], "bundled": true, "files": [{"path": "compat/xc-sans.ttf"}], "windows": ["Missing"]}]}
            """);
        Write(fontRoot, "compat/xc-serif.ttf", "serif");
        Write(fontRoot, "compat/xc-sans.ttf", "sans");
        // Bundled mapping: 바탕 → XC Serif and 돋움 → XC Sans.
        Write(fontRoot, "compat/MAPPING.tsv", "file\tXC Serif\nfile\tXC Sans\nmap\t바탕\t*\tXC Serif\nmap\t돋움\t*\tXC Sans\n");
        var shared = Path.Combine(Directory.CreateTempSubdirectory("xhwp-hnc").FullName, "Shared");
        Write(shared, "TTF/HY Gothic.ttf", "hy");
        Write(shared, "TTF/NanumGothic.ttf", "nanum");
        var fontMap = Write(shared, "FontMap.dat", "map");
        var fontInfo = Write(shared, "fontinfo.dat", "info");
        // Cached remote rows: 굴림 → XC Sans, a known family, and 궁서 → NoFile, which no face
        // provides and which the setup leaves out.
        Write(Path.GetDirectoryName(RemoteMapping.CachePath)!, "MAPPING.remote.tsv", "map\t굴림\t*\tXC Sans\nmap\t궁서\t*\tNoFile\n");
        // Both variables are reset to null in the finally block, so later tests do not see them.
        Environment.SetEnvironmentVariable("XHWP_HANCOM_ROOT", shared);
        Environment.SetEnvironmentVariable("XHWP_HFT", "0");
        try
        {
            var (fonts, setup) = FontSetup.Load(new() { FontRoot = fontRoot, Catalog = true });
            using var _ = fonts;
            // Two faces are added and one is skipped, and the families recorded are "HY Gothic"
            // and "xc-sans".
            Assert.Equal((2, 1), (setup.FacesAdded, setup.FacesSkipped));
            Assert.Equal(["HY Gothic", "xc-sans"], setup.Faces.Values.Select(f => f.Family).Order());
            Assert.Equal((fontMap, fontInfo), (setup.FontMapPath, setup.FontInfoPath));
            // The 바탕 row is rewritten to the twin HY Gothic and the remote 굴림 row is added. With
            // NoFile dropped, the map entries are 바탕, 돋움 and 굴림: 3 in all.
            Assert.Equal("HY Gothic", setup.WindowsTwins["XC Serif"]);
            Assert.Contains("map\t바탕\t*\tHY Gothic", setup.CompatMap);
            Assert.Contains("map\t굴림\t*\tXC Sans", setup.CompatMap);
            Assert.DoesNotContain("NoFile", setup.CompatMap);
            Assert.Equal(3u, setup.CompatEntries);
            Assert.Contains("\"XC Sans\"", setup.StatusCatalogJson);
            Assert.Contains("\"installed\":true", setup.StatusCatalogJson);

            // The cache maps keys to JSON scan results. After "HY Gothic" is replaced there by "HY
            // Cached", the second load reports "HY Cached", which shows that it reads the cached
            // scans.
            var cache = Path.Combine(StandIn.UserData, "IxladexOffice", "Cache", "font-index.json");
            var scans = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(cache))!;
            File.WriteAllText(cache, System.Text.Json.JsonSerializer.Serialize(scans.ToDictionary(kv => kv.Key, kv => kv.Value.Replace("\"HY Gothic\"", "\"HY Cached\""))));
            var (again, second) = FontSetup.Load(new() { FontRoot = fontRoot, Catalog = true });
            using var __ = again;
            Assert.Contains("HY Cached", second.Faces.Values.Select(f => f.Family));
        }
        finally
        {
            Environment.SetEnvironmentVariable("XHWP_HANCOM_ROOT", null);
            Environment.SetEnvironmentVariable("XHWP_HFT", null);
        }
    }

    [Fact]
    public async Task CustomFontsAreFetchedFromTheServer()
    {
        ClearCustom();
        // Binding port 0 and then stopping yields a free loopback port for the HTTP listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        var font = Encoding.ASCII.GetBytes("a custom font file");
        var manifest = $$"""
            {"files": [{"path": "/v1/fonts/custom/abc123/xc-test.ttf", "size": {{font.Length}}, "faces": [{"families": ["XC Test"]}]}],
             "mapping": "map\t굴림\t*\tXC Test\nmap\t바탕\t*\tXC Gone\n"}
            """;
        // The server answers exactly two requests: the manifest for a path ending in "manifest",
        // and the font bytes for any other path.
        var serving = Task.Run(async () =>
        {
            for (int i = 0; i < 2; i++)
            {
                var ctx = await http.GetContextAsync();
                var body = ctx.Request.Url!.AbsolutePath.EndsWith("manifest") ? Encoding.UTF8.GetBytes(manifest) : font;
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });
        // One file is fetched and saved as "<id>-<name>". Kept holds only the row whose family was
        // delivered (XC Test) and drops XC Gone. A second call right after returns 0.
        Assert.Equal(1, await CustomFonts.RefreshIfDue($"http://127.0.0.1:{port}", missing: false));
        await serving;
        Assert.Equal(font, File.ReadAllBytes(Path.Combine(CustomFonts.Dir, "abc123-xc-test.ttf")));
        Assert.Equal("map\t굴림\t*\tXC Test\n", CustomFonts.Kept());
        Assert.Equal(0, await CustomFonts.RefreshIfDue($"http://127.0.0.1:{port}", missing: false));
        ClearCustom();
    }

    [Fact]
    public async Task PlainHttpIsOnlyForThisMachine()
    {
        // Plain http to a host other than this machine, and an empty base address, both fetch
        // nothing.
        Assert.Equal(0, await CustomFonts.RefreshIfDue("http://fonts.example", missing: true));
        Assert.Equal(0, await CustomFonts.RefreshIfDue("", missing: true));
    }

    [Fact]
    public void CustomRowsMergeUnderTheBundledOnes()
    {
        var app = "map\t굴림\t*\tXC Bundled";
        // The custom 굴림 row, written with a space as "굴 림", loses to the bundled one, and the row
        // whose family lacks the "XC" prefix is dropped. Only the 돋움 row is appended after the app
        // text and a newline.
        var merged = CustomFonts.Merge(app, "map\t굴 림\t*\tXC Custom\nmap\t돋움\t*\tXC Dotum\nmap\t바탕\t*\tNot XC\n");
        Assert.Equal("map\t굴림\t*\tXC Bundled\nmap\t돋움\t*\tXC Dotum\n", merged);
        Assert.Equal(app, CustomFonts.Merge(app, ""));
        // Parse accepts /v1/fonts/custom/<id>/xc-<name>.ttf here with id "abc". It rejects id
        // "xyz", a name without the "xc-" prefix, an upper-case letter in the name, and a path
        // outside custom.
        Assert.Equal(("abc", "xc-a.ttf"), CustomFonts.Parse("/v1/fonts/custom/abc/xc-a.ttf"));
        Assert.Null(CustomFonts.Parse("/v1/fonts/custom/xyz/xc-a.ttf"));
        Assert.Null(CustomFonts.Parse("/v1/fonts/custom/abc/other.ttf"));
        Assert.Null(CustomFonts.Parse("/v1/fonts/custom/abc/xc-A.ttf"));
        Assert.Null(CustomFonts.Parse("/v1/fonts/other/abc/xc-a.ttf"));
    }

    [Fact]
    public void RemoteRowsNeedAKnownFileAndLoseToLocalOnes()
    {
        var app = "file\tA.ttf\nmap\t굴림\t*\tA.ttf\n";
        // The remote 굴림 row loses to the local row, and the 바탕 row names B.ttf, which no file row
        // declares, so only 돋움 is appended.
        var merged = RemoteMapping.Merge(app, "map\t굴림\t*\tA.ttf\nmap\t돋움\t*\tA.ttf\nmap\t바탕\t*\tB.ttf\n");
        Assert.Equal(app + "map\t돋움\t*\tA.ttf\n", merged);
        Assert.Equal(app, RemoteMapping.Merge(app, ""));
        // RewriteMapping swaps a map target for its twin and leaves file rows unchanged.
        Assert.Equal("map\tX\t*\tTwin\nfile\tX\n", FontCatalog.RewriteMapping("map\tX\t*\tOld\nfile\tX\n", new Dictionary<string, string> { ["Old"] = "Twin" }));
    }
}
