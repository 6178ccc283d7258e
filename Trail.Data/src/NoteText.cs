namespace Trail.Data;

using System.Text.Json;
using Microsoft.EntityFrameworkCore;

/// <summary>The text of a note written back to the database as a record, keyed by what the note is about.</summary>
public static class NoteText
{
    /// <summary>
    /// Written note text is stored under this family, and reads match both the uid and this family.
    /// </summary>
    public const string Family = "noteText";
    public const string Source = "app";

    /// <summary>
    /// The about keys feed the uid of the written text, so changing a format orphans text already
    /// written under it.
    /// </summary>
    public static string AboutRecord(Guid uid) => $"record/{uid}";
    public static string AboutContact(Guid uid) => $"contact/{uid}";
    public static string AboutPeriod(string level, string firstDay) => $"{level}/{firstDay}";
    public static string AboutAccount(int number) => $"account/{number}";

    /// <summary>Whatever a note says now, the written copy if there is any and otherwise the file it came from.</summary>
    public static async Task<string> ReadAsync(TrailDb db, string about, string importedPath, CancellationToken cancel = default)
        => await WrittenAsync(db, about, cancel) ?? await Stores.OwnTextAsync(db, importedPath, cancel);

    public static async Task<string?> WrittenAsync(TrailDb db, string about, CancellationToken cancel = default)
    {
        // The uid is computed from the about key, so no index over about is needed to find the
        // written copy.
        var key = Mapping.NoteTextUid(about);
        var json = await db.Records.AsNoTracking()
            .Where(r => r.Uid == key && r.Family == Family)
            .Select(r => r.Json)
            .FirstOrDefaultAsync(cancel);
        // No written record means the note was never edited here; the caller then falls back to
        // the imported file.
        if (json == null)
        {
            return null;
        }
        using var document = JsonDocument.Parse(json);
        // A record without a string "text" property counts as no written text, which also sends
        // the read back to the file.
        return document.RootElement.TryGetProperty("text", out var text) && text.ValueKind == JsonValueKind.String ? text.GetString() : null;
    }
}
