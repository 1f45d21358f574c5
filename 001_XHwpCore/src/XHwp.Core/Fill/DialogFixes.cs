using System.Text.Json.Nodes;

namespace XHwp.Core;

/// <summary>
/// dialog-fixes.json 조정. fix: dialog→탭→키에 type(number|select|color|spin). 누락 키는 정상으로 유지.
/// dropTabs: HWP 프로브에서 인식 안 된 탭(실행마다 달라질 수 있음)이라 덤프를 캐시하지 않고 호출 때마다
/// 판정 — 이 목록에 있으면 그 탭은 정답지에서만 드롭돼 채점에서 빠진다.
/// </summary>
public sealed class DialogFixes
{
    private readonly JsonObject _fix;
    private readonly JsonObject _drop;

    private DialogFixes(JsonObject root)
    {
        _fix = root["fix"] as JsonObject ?? new JsonObject();
        _drop = root["dropTabs"] as JsonObject ?? new JsonObject();
    }

    public static DialogFixes Load(string path)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(path)) is JsonObject root ? new DialogFixes(root) : null;
        }
        catch { return null; }
    }

    public JsonObject Of(string dialog, string tab, string key) =>
        _fix[dialog]?[tab]?[key] as JsonObject;

    public bool Dropped(string dialog, string tab) =>
        _drop[dialog] is JsonArray a && a.Any(t => t?.GetValue<string>() == tab);
}
