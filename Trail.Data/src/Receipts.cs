/*
 * Maps entry ids to stored receipt document paths and builds the dated folder for them. Folder
 * takes the year from characters one to four and the month from characters six and seven, so
 * "2024-03-15" gives Finanzen/Belege/2024/03, and a shorter or null date falls back to 0000 and
 * 01.
 */
using Microsoft.EntityFrameworkCore;

namespace Trail.Data;

/// <summary>Receipt documents stored as records of the family receipts with json shape
/// { entry: guid, documentPaths: string[] }.</summary>
public static class Receipts
{
    public const string Family = "receipts";
    public const string Source = "app";

    /// <summary>The repo-relative folder for an entry's date: Finanzen/Belege/YYYY/MM.</summary>
    public static string Folder(string isoDate) =>
        $"Finanzen/Belege/{(isoDate is { Length: >= 4 } ? isoDate[..4] : "0000")}/" +
        $"{(isoDate is { Length: >= 7 } ? isoDate.Substring(5, 2) : "01")}";

    /// <summary>
    /// Uses the hyphenated "D" form, formatted the same in every culture.
    /// </summary>
    public static string Key(Guid entry) => entry.ToString("D", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Every receipt mapping: entry id -> repo-relative documentPaths.</summary>
    public static async Task<IReadOnlyDictionary<Guid, IReadOnlyList<string>>> AllAsync(
        TrailDb db, CancellationToken cancel = default)
    {
        var found = new Dictionary<Guid, IReadOnlyList<string>>();
        var jsons = await db.Records.AsNoTracking()
            .Where(r => r.Family == Family)
            .Select(r => r.Json)
            .ToListAsync(cancel);
        foreach (var json in jsons)
        {
            var (entry, paths) = Read(json);
            // If several records name the same entry, the one read last wins. Records without a
            // valid entry or without paths are left out.
            if (entry is { } guid && paths is { Count: > 0 })
                found[guid] = paths;
        }
        return found;
    }

    private static (Guid? Entry, IReadOnlyList<string>? Paths) Read(string json)
    {
        // Malformed JSON yields no entry instead of an exception, so AllAsync skips that record.
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            var root = document.RootElement;
            var entry = root.TryGetProperty("entry", out var e) && e.ValueKind == System.Text.Json.JsonValueKind.String &&
                        Guid.TryParse(e.GetString(), out var guid)
                ? guid : (Guid?)null;
            // Non-string items and blank paths are dropped, so an array of only blanks counts as
            // empty.
            var paths = root.TryGetProperty("documentPaths", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Array
                ? p.EnumerateArray().Where(x => x.ValueKind == System.Text.Json.JsonValueKind.String)
                    .Select(x => x.GetString()?.Trim() ?? "").Where(x => x.Length > 0).ToList()
                : new();
            return (entry, paths);
        }
        catch (System.Text.Json.JsonException) { return (null, Array.Empty<string>()); }
    }
}
