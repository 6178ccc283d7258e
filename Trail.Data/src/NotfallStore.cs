using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Trail.Engine.Notfall;

namespace Trail.Data;

/// <summary>
/// Reads the <c>notfall</c> records out of the store. Notfall has no table of its own: an item is a document in the
/// ordinary records table, keyed by its record family, with a <c>json</c> body that holds its properties.
/// </summary>
public static class NotfallStore
{
    /// <summary>
    /// Record family that marks a notfall item in the shared records table; the area family is kept
    /// apart so areas and items never mix.
    /// </summary>
    public const string Family = "notfall";
    public const string Source = "app";
    public const string AreaFamily = "notfallArea";

    /// <summary>
    /// Every user-created notfall area. Its title is the body's <c>title</c>, its order the body's <c>order</c>
    /// (1000 when missing), and its identity the record's uid. Areas without a title are skipped.
    /// </summary>
    public static async Task<IReadOnlyList<NotfallCustomArea>> AreasAsync(TrailDb db, CancellationToken cancel = default)
    {
        var rows = await db.Records.AsNoTracking().Where(r => r.Family == AreaFamily)
            .Select(r => new { r.Uid, r.Json }).ToListAsync(cancel);
        var areas = new List<NotfallCustomArea>();
        foreach (var r in rows)
        {
            try
            {
                using var document = JsonDocument.Parse(r.Json);
                var body = document.RootElement;
                // Whitespace-only titles trim to empty and are dropped below, the same as a
                // missing or non-string title.
                var title = body.TryGetProperty("title", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString()!.Trim() : "";
                // Read as a double with a default of 1000, so areas without an order sort after
                // any area given a smaller one.
                var order = body.TryGetProperty("order", out var o) && o.ValueKind == JsonValueKind.Number ? o.GetDouble() : 1000;
                if (title.Length > 0) areas.Add(new NotfallCustomArea(r.Uid, title, order));
            }
            catch (JsonException) { /* an unreadable area is skipped, not a failed screen */ }
        }
        return areas;
    }

    public static async Task<IReadOnlyList<NotfallEntry>> ReadAsync(TrailDb db, CancellationToken cancel = default)
    {
        var rows = await db.Records.AsNoTracking().Where(r => r.Family == Family)
            .Select(r => new { r.Uid, r.Json }).ToListAsync(cancel);
        var entries = new List<NotfallEntry>();
        foreach (var r in rows)
        {
            try
            {
                // A body that is not valid JSON throws here and only that record is skipped; the
                // rest of the list still loads.
                using var document = JsonDocument.Parse(r.Json);
                var body = document.RootElement;
                // Only whole numbers fitting an int count; 2.5, a string or an absent order all
                // become 0.
                var order = body.TryGetProperty("order", out var o) && o.ValueKind == JsonValueKind.Number && o.TryGetInt32(out var n) ? n : 0;
                // Non-string array items and blank paths are dropped, so every path kept has at
                // least one character.
                var paths = body.TryGetProperty("documentPaths", out var d) && d.ValueKind == JsonValueKind.Array
                    ? d.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!.Trim()).Where(x => x.Length > 0).ToList()
                    : new List<string>();
                entries.Add(new NotfallEntry(r.Uid, Str("section", ref body), order,
                    Str("title", ref body), Str("text", ref body), Str("phone", ref body),
                    Str("email", ref body), Str("location", ref body), paths));
            }
            catch (JsonException) { /* an unreadable body is skipped, not a failed screen */ }
        }
        return entries;
    }

    /// <summary>
    /// Unlike titles, these strings are returned untrimmed; any non-string value reads as an empty
    /// string.
    /// </summary>
    private static string Str(string name, ref JsonElement root)
        => root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString()! : "";
}
