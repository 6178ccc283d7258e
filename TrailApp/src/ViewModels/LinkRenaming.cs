using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Para;
using Trail.Sync;

namespace TrailApp.ViewModels;

/// <summary>Keeps the links to a renamed note from dangling.</summary>
public static class LinkRenaming
{
    /// <summary>
    /// The source and family of the records whose summary can carry links.
    /// </summary>
    private static readonly (string, string)[] Summaries = new[]
    {
        ("nodatrail", "area"),
        ("nodatrail", "goal"),
        ("nodatrail", "project"),
        ("nodatrail", "resource"),
        ("apertrail", "trip"),
        ("apertrail", "country"),
        ("apertrail", "state"),
        ("apertrail", "city"),
        ("apertrail", "place"),
        ("apertrail", "vehicle"),
        ("apertrail", "excursion"),
    };

    private static string? TextOf(string json, string property)
    {
        // A parse failure throws rather than returning null; only a root that is an object holding
        // a string value yields text.
        using var document = JsonDocument.Parse(json);
        return document.RootElement.ValueKind == JsonValueKind.Object &&
               document.RootElement.TryGetProperty(property, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
    }

    /// <summary>
    /// Points every <c>[[link]]</c> to <paramref name="from"/> at <paramref name="to"/>, in the
    /// notes' texts and in the summaries of the other records; the record at
    /// <paramref name="path"/> itself is left to its own sheet. Returns how many were rewritten.
    /// </summary>
    public static async Task<int> RenameAsync(TrailDb db, IRecordWriter writer, string path, string from, string to)
    {
        var rows = await db.Records.AsNoTracking().ToListAsync();
        int count = 0;
        foreach (var row in rows.Where(r => r.Path != path))
        {
            var property = row.Family == NoteText.Family ? "text"
                : Summaries.Contains((row.Source, row.Family)) ? "summary" : null;
            if (property is null || TextOf(row.Json, property) is not { } text) continue;
            var renamed = Renames.RenameLinks(text, from, to);
            if (renamed == text) continue;
            await writer.EditAsync(row.Family, row.Uid, Fields((property, JsonSerializer.SerializeToElement(renamed))));
            count++;
        }
        return count;
    }

    /// <summary>The named JSON values as a dictionary keyed by name.</summary>
    internal static Dictionary<string, JsonElement> Fields(params (string, JsonElement)[] fields) =>
        fields.ToDictionary(f => f.Item1, f => f.Item2);
}
