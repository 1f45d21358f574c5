using System.Text.Json.Nodes;

namespace XHwp.Core;

/// <summary>대화상자 데이터 — 엔진이 JSON 으로 돌려준다.</summary>
public static unsafe class CoreDialogData
{
    /// <summary>
    /// A null engine string gives null. Callers turn that into an empty array or object.
    /// </summary>
    private static JsonNode? Parse(sbyte* p)
    {
        var s = CoreConvert.Take(p);
        return s is null ? null : JsonNode.Parse(s);
    }

    /// <summary>kind 에 해당하는 참조 대상 내용.</summary>
    public static JsonArray XrefContents(string kind)
    {
        fixed (byte* k = CoreConvert.Utf8(kind)) return Parse(Native.Xhwp.xhwp_xref_contents_json((sbyte*)k)) as JsonArray ?? [];
    }

    /// <summary>개인정보의 찾기 대상 표.</summary>
    public static JsonArray PrivacyKinds()
    {
        return Parse(Native.Xhwp.xhwp_privacy_kinds_json()) as JsonArray ?? [];
    }

    /// <summary>사용자 로마자 바꿈표를 설치한다. 엔진이 돌려준 값을 그대로 돌린다.</summary>
    public static int SetRomanUser(JsonArray entries)
    {
        var json = entries.ToJsonString();
        // The engine's result is narrowed to int before it is returned.
        fixed (byte* p = CoreConvert.Utf8(json)) return (int)Native.Xhwp.xhwp_set_roman_user_json((sbyte*)p);
    }

    /// <summary>편지 병합 원본(kind 형식의 바이트)을 필드와 레코드로 읽는다. 실패는 error 칸.</summary>
    public static JsonObject MailMergeSource(ReadOnlySpan<byte> bytes, string kind)
    {
        // When the engine returns nothing, or a result that is not an object, the caller gets an
        // empty object.
        fixed (byte* b = bytes, k = CoreConvert.Utf8(kind))
            return Parse(Native.Xhwp.xhwp_mailmerge_source_json(b, (nuint)bytes.Length, (sbyte*)k)) as JsonObject ?? new JsonObject();
    }
}
