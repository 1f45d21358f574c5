using System.Linq;
using System.Threading.Tasks;

#nullable enable

namespace XHwp.Core
{
    /// <summary>
    /// Font mapping fetched from the hosted service and cached per user. It is
    /// merged into the embedded mapping file: only "map" rows whose target file
    /// the app knows are added, and a local row for the same family and name
    /// always wins.
    /// </summary>
    public static class RemoteMapping
    {
        public const string Url = "https://office.ixladex.example/app/fonts/MAPPING.tsv";

        public static string CachePath
            => System.IO.Path.Combine(
                System.Environment.GetFolderPath(
                    System.Environment.SpecialFolder.LocalApplicationData),
                "IxladexOffice", "fonts", "MAPPING.remote.tsv");

        static string Key(string name) => new string(
            name.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();

        /// <summary>
        /// map rows whose target file is unknown locally are skipped, so a
        /// remote row can never point at a file this app does not have.
        /// </summary>
        public static string Merge(string app, string remote)
        {
            if (string.IsNullOrEmpty(remote)) return app;
            var known = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
            var seen = new System.Collections.Generic.HashSet<(string family, string name)>();
            foreach (var line in app.Split('\n'))
            {
                var c = line.TrimEnd('\r').Split('\t');
                if (c.Length >= 2 && c[0] == "file") known.Add(c[1]);
                if (c.Length >= 4 && c[0] == "map") seen.Add((Key(c[1]), c[2]));
            }
            var sb = new System.Text.StringBuilder(app);
            if (!app.EndsWith('\n')) sb.Append('\n');
            int added = 0;
            foreach (var line in remote.Split('\n'))
            {
                var c = line.TrimEnd('\r').Split('\t');
                if (c.Length < 4 || c[0] != "map" || !known.Contains(c[3])) continue;
                if (!seen.Add((Key(c[1]), c[2]))) continue; // local wins on conflict
                sb.Append(string.Join('\t', c[..4])).Append('\n');
                added++;
            }
            return added > 0 ? sb.ToString() : app;
        }

        /// <summary>
        /// The previously fetched mapping; null when there is no cache yet.
        /// </summary>
        public static string Kept()
        {
            try { return System.IO.File.Exists(CachePath) ? System.IO.File.ReadAllText(CachePath) : null; }
            catch (System.IO.IOException) { return null; }
        }

        public static void RefreshSoon()
        {
            // a fresh cache (<24h) is not refetched
            try
            {
                if (System.IO.File.Exists(CachePath) &&
                    System.DateTime.UtcNow -
                    System.IO.File.GetLastWriteTimeUtc(CachePath)
                    < System.TimeSpan.FromDays(1))
                    return;
            }
            catch (System.IO.IOException) { return; }
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    using var http = new System.Net.Http.HttpClient { Timeout = System.TimeSpan.FromSeconds(2) };
                    var body = await http.GetStringAsync(Url);
                    // a body without map rows (e.g. an HTML page) is never cached
                    if (!body.Contains("\tmap\t") && !body.StartsWith("map\t") && !body.Contains("\nmap\t"))
                        return;
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(CachePath)!);
                    await System.IO.File.WriteAllTextAsync(CachePath + ".tmp", body);
                    System.IO.File.Move(CachePath + ".tmp", CachePath, overwrite: true);
                }
                catch (System.Exception) { }
            });
        }
    }
}
