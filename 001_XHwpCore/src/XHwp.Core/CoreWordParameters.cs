using System.Globalization;
using System.Text.Json.Nodes;

namespace XHwp.Core;

public static class CoreWordParameters
{
    /// The border pen styles the dialog offers, each valued by its position in the list.
    public static IReadOnlyList<(int Value, string Label)> PenStyles => new[]
    {
        "없음", "실선", "파선", "점선", "일점쇄선", "이점쇄선", "긴 파선", "원형 점선",
        "이중선", "가는 선·굵은 선", "굵은 선·가는 선", "삼중선",
        "물결선", "이중 물결선", "굵은 입체선", "굵은 역입체선", "입체선"
    }.Select((label, value) => (Value: value, Label: label)).ToArray();

    /// Pen widths from 0.10 mm to 5.00 mm, each valued by its position in the list and labelled
    /// in millimetres to two places.
    public static IReadOnlyList<(int Value, string Label)> PenWidths => new[]
    {
        10, 12, 15, 20, 25, 30, 40, 50, 60, 70, 100, 150, 200, 300, 400, 500,
    }.Select((width, value) => (Value: value, Label: (width / 100.0).ToString("0.##", CultureInfo.InvariantCulture) + " mm")).ToArray();

    /// The action's JSON body: the preset plus the border pen settings, a timestamp for field
    /// and change-tracking actions, and the current user as author when tracking has none.
    public static string Attach(string action, JsonObject? preset, int penStyle, int penWidth, int? penColor,
                                DateTime now)
    {
        // Copied so the preset stays unchanged.
        var body = (JsonObject?)preset?.DeepClone() ?? new JsonObject();
        if (action == "WordBorderPaint")
        {
            body["style"] = penStyle;
            body["Width"] = penWidth;
            // Without a color, any Color the preset holds is kept.
            if (penColor is { } color) body["Color"] = color;
        }
        // Overwrites any preset DateTime; the text has no offset, so local or UTC follows the now
        // passed in.
        if (action is "WordFieldInsert" or "WordFieldUpdate" or "WordFieldEdit" or "SBPaneTrackChange" or "WordTrackForEveryone" or "WordTrackJustMine")
            body["DateTime"] = now.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        // A missing or JSON-null Author is replaced; an empty string is kept.
        if (action is "WordTrackForEveryone" or "WordTrackJustMine" &&
            body["Author"] == null) body["Author"] = Environment.UserName;
        // Returned as JSON text, unlike CoreWordInputs.Build.
        return body.ToJsonString();
    }
}
