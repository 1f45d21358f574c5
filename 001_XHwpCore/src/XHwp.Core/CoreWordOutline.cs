using System.Text.Json.Nodes;
using XHwp.Core.Native;

namespace XHwp.Core;

/// Reads and interprets the body heading list xhwp returns: each heading's paragraph id, its
/// level, its text and its page.
public static class CoreWordOutline
{
    public sealed record Heading(ulong Id, int Level, string Text, long Page);

    /// The document's headings in order; a missing list reads as none.
    public static unsafe IReadOnlyList<Heading> Read(CoreEditor editor)
    {
        // A null result parses as an empty object and so yields no headings.
        var top = JsonNode.Parse(CoreConvert.Take(Xhwp.xhwp_word_outline_json(editor.Ptr)) ?? "{}");
        var list = top?["headings"] as JsonArray ?? new JsonArray();
        // Entries that are not objects are skipped.
        return list.OfType<JsonObject>()
            .Select(h => new Heading(
                (ulong)Pos.Num(h["id"]), (int)Pos.Num(h["level"]), h["text"]?.ToString() ?? "",
                Pos.Num(h["page"])))
            .ToArray();
    }

    /// The headings `ViewOutline` shows: everything at or above `maxLevel`, with nothing nested
    /// under a heading the user has collapsed.
    public static IReadOnlyList<Heading> Visible(
        IReadOnlyList<Heading> headings, int maxLevel, ISet<ulong> folded)
    {
        var kept = new List<Heading>();
        var hideDeeperThan = int.MaxValue;
        foreach (var h in headings)
        {
            // int.MaxValue means nothing is hidden; a heading at or above the folded level ends
            // hiding. Levels 1 (folded), 2, 3, 1 keep only both 1s.
            if (h.Level <= hideDeeperThan) hideDeeperThan = int.MaxValue;
            // A heading beyond maxLevel is dropped without ending or starting a fold.
            if (hideDeeperThan != int.MaxValue || h.Level > maxLevel) continue;
            kept.Add(h);
            if (folded.Contains(h.Id)) hideDeeperThan = h.Level;
        }
        return kept;
    }
}
