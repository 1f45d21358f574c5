/*
 * Wraps the native engine's format table and conversion helpers. Strings returned by the engine
 * pass through Take, which copies them into managed strings and then releases the native copy.
 * Formats parses the engine's JSON once on first use and caches it; ForExtension searches that
 * cached list. IsNative combines an extension check with a header sniff. Utf8 builds
 * zero-terminated buffers for passing strings into the engine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;

namespace XHwp.Core;

/// <summary>형식 변환 표. 형식·이름·확장자·옵션은 엔진이 표로 들고 있다.</summary>
public static class CoreConvert
{
    private static List<CoreFormat>? _formats;

    /// <summary>
    /// Loads on first read and reuses the list afterwards; if the engine returns nothing, the empty
    /// list is what gets cached.
    /// </summary>
    public static IReadOnlyList<CoreFormat> Formats => _formats ?? (_formats = LoadFormats());

    private static unsafe List<CoreFormat> LoadFormats()
    {
        var json = Take(Native.Xhwp.xhwp_convert_formats_json());
        var list = new List<CoreFormat>();
        // A null reply, or one that is not an array, iterates an empty collection instead of
        // throwing.
        foreach (var node in json is not null ? JsonNode.Parse(json) as JsonArray ?? [] : [])
        {
            if (node is not JsonObject o) continue;
            // Accepts a JSON bool, or a string where anything but "no" (any case) is true: "yes"
            // gives true, "No" gives false; a missing key or a number gives false.
            bool B(string k) => o[k] is JsonValue v && (v.TryGetValue<bool>(out var b) ? b : v.TryGetValue<string>(out var s) && !s.Equals("no", StringComparison.OrdinalIgnoreCase));
            list.Add(new CoreFormat(
                o["format"]?.GetValue<string>() ?? "", o["name"]?.GetValue<string>() ?? "",
                ((o["exts"] as JsonArray) ?? []).Select(x => x.GetValue<string>().TrimStart('.').ToLowerInvariant()).ToArray(),
                B("win_open"), B("win_save"), B("read"), B("write"), B("per_page")));
        }
        return list;
    }

    /// <summary>경로의 확장자로 형식 하나. 읽기면 쓰기 전용은 숨김.</summary>
    public static CoreFormat? ForExtension(string path, bool write = false)
    {
        var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        // With write false, only readable formats match, so write-only formats stay hidden; the
        // first match in engine order wins.
        return Formats.FirstOrDefault(f => f.Exts.Contains(ext) && (write ? f.Write : f.Read));
    }

    /// <summary>HWP/HWPX 네이티브 — 옛 HWP 바이너리는 제외.</summary>
    public static bool IsNative(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return (ext == ".hwp" || ext == ".hwpx") && !IsOldHwp(path);
    }

    private static bool IsOldHwp(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            var buf = new byte[17];
            // Compares the first 17 bytes with the ASCII signature; a shorter, missing or
            // unreadable file returns false, so IsNative then treats a .hwp file as native.
            return fs.Read(buf, 0, 17) == 17 && Encoding.ASCII.GetString(buf) == "HWP Document File";
        }
        catch { return false; }
    }

    /// <summary>잠긴 문서인가.</summary>
    public static unsafe bool IsEncrypted(ReadOnlySpan<byte> data)
    {
        fixed (byte* p = data) return Native.Xhwp.xhwp_is_encrypted(p, (nuint)data.Length) != 0;
    }

    /// <summary>문서 읽기 코덱 목록(JSON 배열).</summary>
    public static unsafe string DocReadCodesJson() => Take(Native.Xhwp.xhwp_doc_read_codes_json()) ?? "[]";

    /// <summary>쪽 번호 출력 문자열. 번호 형식·접두·접미·위치는 엔진이 정한다.</summary>
    public static unsafe string? PageNumberText(uint n, uint format, uint prefix, uint suffix, uint side) =>
        Take(Native.Xhwp.xhwp_page_number_text(n, format, prefix, suffix, side));

    // ── natives plumbing ──

    internal static unsafe string? Take(sbyte* s)
    {
        if (s == null) return null;
        // The finally block frees the native string even if conversion throws, so callers must not
        // free it again; a null pointer returns null without any free.
        try { return Marshal.PtrToStringUTF8((nint)s); }
        finally { Native.Xhwp.xhwp_string_free(s); }
    }

    internal static byte[] Utf8(string s)
    {
        // The extra byte stays zero in the new array and acts as the terminator, so "ab" becomes 3
        // bytes.
        var b = new byte[Encoding.UTF8.GetByteCount(s) + 1];
        Encoding.UTF8.GetBytes(s.AsSpan(), b);
        return b;
    }
}

/// <summary>암호화된 문서의 복호화 키가 맞지 않을 때</summary>
public sealed class WrongPasswordException : Exception
{
    public WrongPasswordException(string message) : base(message) { }
}
