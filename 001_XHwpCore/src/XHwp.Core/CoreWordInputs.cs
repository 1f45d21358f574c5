/*
 * Describes each Word action's input form and turns the values a user entered into that action's
 * JSON body. Build calls Fields with the same action and preset, checks each entered value against
 * its field's required flag, choices and kind, and writes it over a deep copy of the preset. A
 * watermark colour is then checked as a six-digit hex value, whether it came from the form or from
 * the preset.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace XHwp.Core;

/// The HWP payload editors a Word action needs: each action's form fields, and the JSON body
/// built from the values a user entered into them.
public static class CoreWordInputs
{
    /// <remarks>
    /// The form an action shows; an action without one gets none. The watermark and theme-effect
    /// forms apply only without a preset, the cover-page form only when the preset does not remove.
    /// </remarks>
    public static IReadOnlyList<Field> Fields(string action, JsonObject? preset) => action switch
    {
        "WordFieldInsert" => new[]
        {
            new Field("Instruction", "필드 코드", "text", "DATE \\@ \"yyyy-MM-dd\"", true),
            new Field("Result", "저장된 결과", Initial: ""),
        },
        "WordInkInsert" => new[]
        {
            new Field("Xml", "InkML (절대 좌표·채널 값)", "area", "", true),
            new Field("Width", "너비 (HWPUNIT)", "int", "5000"),
            new Field("Height", "높이 (HWPUNIT)", "int", "5000"),
        },
        "WordInkErase" => new[] { new Field("TraceId", "삭제할 스트로크 ID", "text", "", true) },
        "WordVbaModules" => new[]
        {
            new Field("Name", "모듈 이름", "text", "", true),
            new Field("Source", "VBA 원본 (보존·편집, 실행 안 함)", "area"),
            new Field("Remove", "모듈 삭제", "bool"),
        },
        "WordSubdocuments" => new[]
        {
            new Field("Name", "하위 문서 이름", "text", "", true),
            new Field("Target", "문서 관계 대상", "text"),
            new Field("Expanded", "확장 상태", "bool"),
            new Field("Remove", "관계 삭제", "bool"),
        },
        "WordXmlParts" => new[]
        {
            new Field("Name", "XML 항목 이름", "text", "", true),
            new Field("StoreItemId", "StoreItemID (비우면 자동 생성)"),
            new Field("Xml", "XML", "area"),
            new Field("Remove", "항목 삭제", "bool"),
        },
        "WordWatermark" when preset == null => new[]
        {
            new Field("Text", "글", "text", "", true),
            new Field("Font", "글꼴", "text", ""),
            new Field("Color", "색", "color", "C0C0C0"),
            new Field("Layout", "배치", "text", "diagonal", false, new[] { "diagonal", "horizontal" }),
            new Field("Semitransparent", "반투명", "bool", "true"),
        },
        "WordEnvelope" => new[]
        {
            new Field("Delivery", "받는 사람 주소", "area", "", true),
            new Field("Return", "보내는 사람 주소", "area"),
            new Field("Size", "봉투 크기", "text", "DL", false, new[] { "DL", "C5", "C4", "No10" }),
        },
        "WordSignatureLine" => new[]
        {
            new Field("Signer", "서명할 사람"), new Field("Title", "직함"),
            new Field("Email", "전자 메일"), new Field("Instructions", "안내", "area"),
            new Field("AllowComments", "의견 허용", "bool"),
            new Field("ShowDate", "날짜 표시", "bool", "true"),
        },
        "WordCoverPage" when preset?["Remove"] == null => new[]
        {
            new Field("Title", "제목", "text", "", true), new Field("Subtitle", "부제"),
            new Field("Author", "지은이"), new Field("Date", "날짜"),
        },
        "WordMarkCitation" => new[]
        {
            new Field("Long", "긴 인용", "area", "", true),
            new Field("Short", "짧은 인용"),
            new Field("Category", "범주 (1–16)", "int", "1"),
        },
        "WordBibStyle" => new[]
        {
            new Field("Style", "인용 양식", "text", "apa7", false, new[] { "apa7", "mla9", "chicago18", "legacy" }),
        },
        "WordThemeEffects" when preset == null => new[]
        {
            new Field("Design", "테마 효과", "text", "soft", false, new[] { "flat", "soft", "strong" }),
        },
        _ => Array.Empty<Field>(),
    };

    /// <param name="values">The form, by field key. A missing key takes its initial.</param>
    public static JsonObject Build(string action, JsonObject? preset,
                                   IReadOnlyDictionary<string, string> values)
    {
        // The preset is deep-cloned so that filling in the form never changes the caller's object.
        // Preset keys that the form does not cover stay in the body, and form values replace
        // preset keys with the same name.
        var body = (JsonObject?)preset?.DeepClone() ?? new JsonObject();
        // A preset can suppress a form (watermark, theme effects, cover page). In that case this
        // loop runs zero times, and the body is the cloned preset.
        foreach (var field in Fields(action, preset))
        {
            // The initial value is used only when the key is absent. A key that is present but
            // empty stays empty, so a missing Width becomes "5000", but an empty Width fails the
            // integer check.
            var raw = values.GetValueOrDefault(field.Key, field.Initial);
            // A value made only of whitespace counts as unfilled for a required field.
            if (field.Required && string.IsNullOrWhiteSpace(raw))
                throw new ArgumentException(field.Label + "을(를) 입력하세요.");
            // Choices are matched exactly and before any conversion, so "Diagonal" is rejected
            // where "diagonal" is accepted.
            if (field.Choices != null && !field.Choices.Contains(raw))
                throw new ArgumentException(field.Label + "을(를) 선택하세요.");
            // Only the exact lowercase string "true" becomes true. Anything else, including "True"
            // or an empty string, becomes false.
            if (field.Kind == "bool") body[field.Key] = raw == "true";
            else if (field.Kind == "int")
            {
                // Every int field must be at least 1, and Category must also be at most 16. For
                // example, "0" and "abc" are rejected for any field, and "17" is rejected for
                // Category but accepted for Width.
                if (!int.TryParse(raw, out var integer) || integer < 1 ||
                    (field.Key == "Category" && integer > 16)) throw new ArgumentException(
                        field.Key == "Category" ? "범주는 1부터 16까지입니다." : "양의 정수를 입력하세요.");
                // The value is stored as a JSON number rather than as the typed text.
                body[field.Key] = integer;
            }
            else body[field.Key] = raw;
        }
        // This check runs even when a preset has hidden the form, so a Color that comes from the
        // preset is validated as well.
        if (action == "WordWatermark")
        {
            // With no preset, the form always writes Color, defaulting to C0C0C0. The value can
            // therefore be null only when a preset lacks a Color key.
            var color = body["Color"]?.ToString();
            if (color != null)
            {
                // All leading '#' characters are stripped, so "#C0C0C0" passes. "FFF" fails the
                // six-character length check, and "GG0000" fails the hex parse.
                var hex = color.TrimStart('#');
                if (hex.Length != 6 || !uint.TryParse(hex, NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out _))
                    throw new ArgumentException("색은 여섯 자리 RRGGBB 값으로 입력하세요.");
            }
        }
        // The returned body holds bools and ints as JSON values. All other fields are kept as
        // strings.
        return body;
    }

    /// One form field: its key in the body, its label, its kind, its initial value, whether it
    /// must be filled, and the values it may take.
    public sealed record Field(
        string Key, string Label, string Kind = "text", string Initial = "",
        bool Required = false, string[]? Choices = null);
}
