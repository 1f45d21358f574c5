/*
 * Fetches the engine's manuscript table once on first access and caches it; a null or non-array
 * reply caches an empty array, so the engine is not asked again.
 */
using System.Text.Json.Nodes;

namespace XHwp.Core;

/// <summary>원고 분량 산정 사전표</summary>
public static class CoreManuscript
{
    private static JsonArray? _items;

    public static unsafe JsonArray Items
    {
        get
        {
            if (_items is null)
            {
                var json = CoreConvert.Take(Native.Xhwp.xhwp_manuscript_list_json());
                _items = (json is null ? null : JsonNode.Parse(json) as JsonArray) ?? [];
            }
            return _items;
        }
    }
}
