using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Trail.Engine.Ledger;

namespace Trail.Data;

public static class BudgetLines
{
    // Gives every line that lacks one a uid derived from the path and its
    // index, and a position at its index.
    public static string Name(string path, string json)
    {
        // AsObject throws when the root is not an object; a missing "lines" array leaves the text
        // as given.
        JsonObject? root = JsonNode.Parse(json)?.AsObject();
        if (root?["lines"] is not JsonArray lines) return json;

        for (int index = 0; index < lines.Count; index++)
        {
            if (lines[index] is JsonObject line)
            {
                // The uid depends only on path and index, so naming the same unnamed line twice
                // gives the same uid.
                line["uid"] ??= Mapping.BudgetLineUid(path, index).ToString();
                // Stored as a double so that a line can later be placed between two others without
                // renumbering.
                line["position"] ??= (double)index;
            }
        }

        return root.ToJsonString();
    }

    // Every line that has been given a uid, at the position it had. A line
    // without a readable uid is left out.
    public static IEnumerable<(Guid Uid, double Position, JsonObject Line)> Of(string json)
    {
        if (JsonNode.Parse(json)?["lines"] is not JsonArray lines) yield break;

        foreach (JsonObject line in lines.OfType<JsonObject>())
        {
            if (Guid.TryParse(line["uid"]?.GetValue<string>(), out Guid uid))
            {
                // A missing position reads as 0, the same default Sort uses.
                yield return (uid, line["position"]?.GetValue<double>() ?? 0, line);
            }
        }
    }

    // By position; lines of equal position keep the order they were read in.
    public static void Sort(JsonObject record)
    {
        // A record without a "lines" array is left as it is.
        if (record["lines"] is not JsonArray lines) return;

        // The same nodes in another order, in the caller's record.
        List<JsonObject> sorted = [.. lines.OfType<JsonObject>()
            .Select((line, index) => (line, index))
            .OrderBy(x => x.line["position"]?.GetValue<double>() ?? 0)
            .ThenBy(x => x.index)
            .Select(x => x.line)];
        // Detached before being re-added: a node can belong to only one parent.
        lines.Clear();
        foreach (JsonObject line in sorted) lines.Add(line);
    }

    // The full field set of a line.
    public static Dictionary<string, JsonElement> Fields(AccountBudgetLine line, double position) => new()
    {
        ["position"] = JsonSerializer.SerializeToElement(position),
        ["account"] = JsonSerializer.SerializeToElement(line.Account),
        ["amount"] = JsonSerializer.SerializeToElement(line.Amount),
        ["rhythm"] = JsonSerializer.SerializeToElement(line.Rhythm),
        ["startMonth"] = JsonSerializer.SerializeToElement(line.StartMonth),
        ["fromMonth"] = JsonSerializer.SerializeToElement(line.FromMonth),
        ["toMonth"] = JsonSerializer.SerializeToElement(line.ToMonth),
        ["note"] = JsonSerializer.SerializeToElement(line.Note),
        ["overrides"] = JsonSerializer.SerializeToElement(
            line.Overrides.ToDictionary(o => o.Key.ToString(CultureInfo.InvariantCulture), o => o.Value)),
        ["via"] = JsonSerializer.SerializeToElement(line.Via),
    };
}
