using System.Text.Json.Nodes;

namespace XHwp.Core;

/// The pieces of Mail Merge that are pure decisions about its own data, without a document.
public static class CoreWordMerge
{
    /// Csv bytes the user chose, as the editor's source object: its columns and its records.
    public static JsonObject FromCsv(ReadOnlySpan<byte> bytes)
    {
        var source = CoreDialogData.MailMergeSource(bytes, "csv");
        if (source["error"] is { } error) throw new ArgumentException(error.ToString());
        if (source["fields"] is not JsonArray { Count: > 0 } columns ||
            source["records"] is not JsonArray { Count: > 0 } records)
            throw new ArgumentException("받는 사람 레코드가 없는 파일입니다.");
        // The nodes are cloned because a JsonNode can have only one parent, so adding the parsed
        // arrays directly would throw.
        return new JsonObject { ["Columns"] = columns.DeepClone(), ["Records"] = records.DeepClone() };
    }

    /// The writer's `Recipients` body: every record not ticked is listed by index as excluded,
    /// and a non-empty sort is passed along.
    public static JsonObject Recipients(JsonObject data, IReadOnlyList<bool> included, string sort)
    {
        var skipped = new JsonArray();
        var records = data["Records"] as JsonArray ?? new JsonArray();
        // Records past the end of included count as unticked. For example, 3 records with [true,
        // false] give Excluded [1, 2].
        for (var index = 0; index < records.Count; index++)
            if (index >= included.Count || !included[index]) skipped.Add(index);
        var body = new JsonObject { ["Excluded"] = skipped };
        if (sort.Length > 0) body["Sort"] = sort;
        return body;
    }
}
