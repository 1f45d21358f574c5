/*
 * Turns editor command results into readable Korean messages, reads document info as a JSON
 * object, and parses tracked changes and comments into review items. Read throws when a command
 * fails; ReviewItems builds a range per item from its "pos" and "end" fields.
 */
using System.Text.Json.Nodes;
namespace XHwp.Core;

/// <summary>문서 파일을 직접 읽는 보고서와 리뷰 해석.</summary>
public static class CoreWordReports
{
    /// <summary>명령 결과를 사람이 읽는 문장으로.</summary>
    public static string Feedback(string action, InputResult result)
    {
        // A failed result returns its own message, or a default line, without looking at Data.
        if (!result.Ok) return result.Message ?? "명령을 실행하지 못했습니다.";
        // Every arm reads Data with null-conditional access; an action not listed falls back to
        // result.Message.
        var data = result.Data;
        return action switch
        {
            "WordFieldUpdate" => $"필드 {Pos.Num(data?["updated"])}개를 업데이트했습니다.",
            "WordMergePreview" => Pos.Num(data?["record"]) > 0
                ? $"레코드 {Pos.Num(data?["record"])}/{Pos.Num(data?["records"])} 미리 보기"
                : "병합 필드 이름을 표시합니다.",
            "WordMergeFinish" => $"레코드 {Pos.Num(data?["records"])}개를 병합했습니다.",
            "WordMergeCheck" => data?["ok"]?.GetValue<bool>() == true
                ? "병합 오류가 없습니다."
                : "없는 열: "
                  + string.Join(", ", (data?["missing_columns"] as JsonArray ?? new JsonArray())
                      .Select(x => x?.ToString()))
                  + " · 연결되지 않은 주소 칸: "
                  + string.Join(", ", (data?["unmatched_parts"] as JsonArray ?? new JsonArray())
                      .Select(x => x?.ToString())),
            "WordHyphenation" => data?["auto"]?.GetValue<bool>() == true
                ? "자동 하이픈 설정을 켰습니다." : "자동 하이픈 설정을 껐습니다.",
            "WordThemeEffects" => "테마 효과: " + (data?["design"]?.ToString() ?? "적용"),
            _ => result.Message,
        };
    }

    /// <summary>문서 정보를 읽어 객체로 돌려준다.</summary>
    public static JsonObject Read(CoreEditor editor, InputCtx ctx, string action)
    {
        var result = editor.Command(action, ctx);
        // Failure throws instead of returning, so callers never receive a partial object.
        if (!result.Ok) throw new InvalidOperationException(result.Message ?? "문서 정보를 읽지 못했습니다.");
        // Data that is null or not an object (such as an array) becomes an empty object.
        return result.Data as JsonObject ?? new JsonObject();
    }

    /// <summary>고침·메모를 모양에서 읽어 낸 것.</summary>
    public sealed record ReviewItem(string Kind, long Id, string Author, string Date, string Text, InputCtx Range);

    /// <summary>고침·메모 항목 목록.</summary>
    public static IReadOnlyList<ReviewItem> ReviewItems(JsonObject data)
    {
        // A missing or non-array "items" gives an empty list rather than an error.
        var items = data["items"] as JsonArray ?? new JsonArray();
        // Non-object entries are skipped, and entries whose "pos" doesn't parse are dropped, so
        // the later .Value calls see a value; when "end" is absent the range collapses to pos,
        // giving a zero-length range.
        return items.OfType<JsonObject>()
            .Where(item => Pos.FromJson(item["pos"]).HasValue)
            .Select(item => new ReviewItem(
                item["type"]?.ToString() ?? "", Pos.Num(item["id"]),
                item["author"]?.ToString() ?? "", item["date"]?.ToString() ?? "",
                item["text"]?.ToString() ?? "",
                new InputCtx(Pos.FromJson(item["pos"])!.Value,
                    Pos.FromJson(item["end"]) ?? Pos.FromJson(item["pos"])!.Value)))
            .ToArray();
    }

    /// <summary>고침 분류를 우리말로.</summary>
    public static string ReviewKind(string kind) => kind switch
    {
        "insert" => "삽입",
        "delete" => "삭제",
        "format" => "서식",
        "paragraph" => "단락 서식",
        "comment" => "메모",
        _ => kind,
    };
}
