using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace XHwp.Core;

/// <summary>
/// 한국어 사전과 대역 사전, 유의어·반의어.
/// 사전을 여러 권 불러올 수 있다: 각 권은 <c>xhwp_dict_load_bilingual(권ID)</c> 으로 따로 불러온다.
/// </summary>
public static class CoreBilingual
{
    /// <summary>사전 목록 — (ID, 제목, 파일).</summary>
    public static readonly (string Id, string Title, string File)[] Books =
    [
        ("ko", "국어", "urimalsaem-ko.tsv.gz"),
        ("en-ko", "영한", "pilot-en-ko.tsv.gz"),
        ("ko-en", "한영", "pilot-ko-en.tsv.gz"),
        ("ja-ko", "일한", "pilot-ja-ko.tsv.gz"),
    ];

    [System.Runtime.InteropServices.DllImport("xhwp", ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern unsafe nuint xhwp_dict_load_bilingual(sbyte* id, sbyte* tsv);

    [System.Runtime.InteropServices.DllImport("xhwp", ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern unsafe sbyte* xhwp_dict_lookup_json(sbyte* id, sbyte* word);

    [System.Runtime.InteropServices.DllImport("xhwp", ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern unsafe sbyte* xhwp_thesaurus_json(sbyte* word);

    [System.Runtime.InteropServices.DllImport("xhwp", ExactSpelling = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
    private static extern unsafe sbyte* xhwp_thesaurus_antonyms_json(sbyte* word);

    /// <summary>
    /// Ids of books already handed to the engine. The set is also the lock for loading.
    /// </summary>
    private static readonly HashSet<string> Loaded = new();

    /// <summary>대역 사전 찾기 — 권을 dir 의 파일에서(gzip) 한 번만 불러와 엔진이 낸 JSON 배열을 돌린다.
    /// 모르는 권이나 파일이 없으면 빈 배열.</summary>
    public static unsafe JsonArray Lookup(string dir, string id, string word)
    {
        var book = System.Array.Find(Books, b => b.Id == id);
        // Array.Find returns a default tuple with a null Id for an unknown book.
        if (book.Id is null) return [];
        // Only loading runs under the lock, so each book is read at most once. The lookup below
        // runs outside it.
        lock (Loaded)
            if (!Loaded.Contains(id))
            {
                var path = System.IO.Path.Combine(dir, book.File);
                // A missing file returns empty without marking the id, so a later call tries
                // again.
                if (!System.IO.File.Exists(path)) return [];
                using var gz = new System.IO.Compression.GZipStream(System.IO.File.OpenRead(path), System.IO.Compression.CompressionMode.Decompress);
                var tsv = new System.IO.StreamReader(gz, System.Text.Encoding.UTF8).ReadToEnd();
                // The whole decompressed TSV is held as one string and one UTF-8 copy while it is
                // passed in.
                fixed (byte* i = CoreConvert.Utf8(id), t = CoreConvert.Utf8(tsv)) xhwp_dict_load_bilingual((sbyte*)i, (sbyte*)t);
                Loaded.Add(id);
            }
        fixed (byte* i = CoreConvert.Utf8(id), w = CoreConvert.Utf8(word))
            return JsonNode.Parse(CoreConvert.Take(xhwp_dict_lookup_json((sbyte*)i, (sbyte*)w)) ?? "[]") as JsonArray ?? [];
    }

    /// <summary>유의어 — 엔진이 낸 JSON 배열(없으면 빈 배열).</summary>
    public static unsafe JsonArray Thesaurus(string word)
    { fixed (byte* w = CoreConvert.Utf8(word)) { var r = CoreConvert.Take(xhwp_thesaurus_json((sbyte*)w)); return JsonNode.Parse(r ?? "[]") as JsonArray ?? []; } }

    /// <summary>반의어 — 엔진이 낸 JSON 배열(없으면 빈 배열).</summary>
    public static unsafe JsonArray ThesaurusKo(string word)
    { fixed (byte* w = CoreConvert.Utf8(word)) { var r = CoreConvert.Take(xhwp_thesaurus_antonyms_json((sbyte*)w)); return JsonNode.Parse(r ?? "[]") as JsonArray ?? []; } }
}
