/*
 * Loads a tab-separated table of Hangul, origin and category rows from a plain or gzip file into a
 * static list, guarded by a lock. Find ranks matching rows, and Form formats one pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace XHwp.Core;

/// <summary>"한글(원어)" 조판 표. 탭 구분 표(gzip 가능)를 첫 조회 때 푼다.</summary>
public static class Loanwords
{
    private static List<(string Hangul, string Origin, string Category)>? _rows;
    private static readonly object Gate = new();

    /// <summary>
    /// False before loading and also after a load that produced no rows.
    /// </summary>
    public static bool Loaded => _rows is { Count: > 0 };

    /// <summary>번들을 푼다(이미 올려졌으면 지나간다). 표줄이 하나라도 있으면 참을 돌린다.</summary>
    public static bool Load(string path)
    {
        lock (Gate)
        {
            // Returns at once if rows are present; after an empty or failed load, a later call
            // reads the file again.
            if (_rows is { Count: > 0 }) return true;
            try
            {
                using var raw = File.OpenRead(path);
                using Stream s = path.EndsWith(".gz", StringComparison.OrdinalIgnoreCase)
                    ? new GZipStream(raw, CompressionMode.Decompress)
                    : raw;
                using var r = new StreamReader(s, Encoding.UTF8);
                var rows = new List<(string, string, string)>(34000);
                for (string? line; (line = r.ReadLine()) is not null;)
                {
                    // Blank lines and lines starting with '#' are skipped; lines need at least two
                    // fields, and a missing third field becomes "", so "a\tb" gives ("a","b","").
                    if (line.Length == 0 || line[0] == '#') continue;
                    var f = line.Split('\t');
                    if (f.Length >= 2) rows.Add((f[0], f[1], f.Length > 2 ? f[2] : ""));
                }
                // The list is stored even when empty, but Loaded stays false in that case.
                _rows = rows;
                return rows.Count > 0;
            }
            catch { return false; }
        }
    }

    /// <summary>찾기 문자열에 걸리는 표줄들 — 한글이나 원어가 같은 것, 그것으로 시작하는 것, 그것을 품은 것 순으로 200줄까지.</summary>
    public static List<(string Hangul, string Origin, string Category)> Find(string q)
    {
        // The query is lowercased once, and each origin is lowercased per row; Hangul is compared
        // as is.
        var needle = q.Trim().ToLowerInvariant();
        // Returns an empty list for a blank query or before any load.
        if (needle.Length == 0 || _rows is not { } rows) return [];
        var exact = new List<(string, string, string)>();
        var prefix = new List<(string, string, string)>();
        var bag = new List<(string, string, string)>();
        foreach (var (hangul, origin, category) in rows)
        {
            var ho = origin.ToLowerInvariant();
            if (hangul == needle || ho == needle) exact.Add((hangul, origin, category));
            else if (hangul.StartsWith(needle, StringComparison.Ordinal) || ho.StartsWith(needle, StringComparison.Ordinal)) prefix.Add((hangul, origin, category));
            else if (bag.Count < 200 && (hangul.Contains(needle, StringComparison.Ordinal) || ho.Contains(needle, StringComparison.Ordinal)))
                bag.Add((hangul, origin, category));
        }
        return [.. exact.Concat(prefix).Concat(bag).Take(200)];
    }

    /// <summary>원어, 원어(한글), 한글, 한글(원어) 중 form 으로 고른 모습.</summary>
    public static string Form(string hangul, string origin, int form) => form switch
    {
        0 => origin,
        1 => $"{origin}({hangul})",
        2 => hangul,
        _ => $"{hangul}({origin})",
    };
}
