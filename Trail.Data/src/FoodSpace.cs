using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Trail.Data;

/// <summary>
/// Cut of the nutrition slice of a database, the first slice a phone copy.
/// <c>Trail.Food</c> logs to the note store and owns no
/// tables, so cutting a copy is a question about notes: which exist in the
/// slice and which point into it. A nutrition entry names what was eaten by
/// its supplier, so a copy carries a company when a slice entry names it
/// and the rest not at all.
///
/// <para>The family list is the slice and nothing else. That constraint is
/// the whole reason this is cheap: everything a copy must drop is a
/// <em>note</em>, and a note is the access control, so
/// <c>DELETE</c> is the entire ACL story.</para>
/// </summary>
public static class FoodSpace
{
    /// <summary>Families that travel with a food copy. Grows by appending.</summary>
    public static readonly IReadOnlyList<string> Entities = ["meal", "mealEntry", "mealOrder", "mealDelivery"];

    /// <summary>
    /// Makes a phone copy of a desk database and cuts it down.
    /// A backup, not an update path.
    ///
    /// <para>The source is opened read-only, and that is a guarantee rather
    /// than a habit: nothing this runs can change the desk database, since
    /// SQLite rejects writing on the connection. <c>VACUUM INTO</c> then
    /// writes a complete copy of it to <c>.partial</c>, which is renamed to
    /// <paramref name="target"/> only once it has been cut down.</para>
    /// </summary>
    /// <param name="source">The database to copy. Nothing in it is changed.</param>
    /// <param name="target">Where the copy goes. Must not exist already; a
    /// copy never replaces one.</param>
    public static async Task<FoodSpaceCopy> MakeAsync(string source, string target, CancellationToken cancel = default)
    {
        // A copy never replaces an existing file, so an existing target fails before any work is
        // done.
        if (File.Exists(target))
        {
            throw new IOException(target + " exists already.");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var partial = target + ".partial";
        // Clears a partial file left by an earlier failed run, since VACUUM INTO needs a target
        // that does not exist yet.
        File.Delete(partial);

        // Pooling is off so this read-only connection is closed for real when disposed, not kept
        // open on the source file.
        await using (var connection = new SqliteConnection("Data Source=" + source + ";Mode=ReadOnly;Pooling=False"))
        {
            await connection.OpenAsync(cancel);
            await using var command = connection.CreateCommand();
            // The target path is bound as a parameter, so a path with quotes in it cannot break
            // the statement.
            command.CommandText = "VACUUM INTO $target";
            command.Parameters.AddWithValue("$target", partial);
            await command.ExecuteNonQueryAsync(cancel);
        }

        FoodSpaceCopy result;
        var db = TrailDb.Open(partial);
        try
        {
            result = await PruneAsync(db, cancel);
            // Deletes leave free pages behind; this second VACUUM shrinks the copy to what the
            // slice still holds.
            await db.Database.ExecuteSqlRawAsync("VACUUM", cancel);
        }
        finally
        {
            await db.DisposeAsync();
        }
        // Pooled connections to the partial file can keep it open, and the move below can fail on
        // a file still held open.
        SqliteConnection.ClearAllPools();
        // The rename happens only after pruning succeeds, so the target name never holds an uncut
        // copy.
        File.Move(partial, target);
        return result;
    }

    /// <summary>
    /// Cuts a database down to the food slice: the notes of its families and
    /// the companies a nutrition entry names, as notes or as contacts. Every
    /// other note is deleted, a chunk of paths at a time.
    /// </summary>
    public static async Task<FoodSpaceCopy> PruneAsync(TrailDb db, CancellationToken cancel = default)
    {
        var suppliers = new HashSet<string>(StringComparer.Ordinal);
        // Collects every company title any slice note names, before anything is deleted.
        var nutrition = await db.Records.AsNoTracking()
            .Where(r => Entities.Contains(r.Family))
            .Select(r => r.Json)
            .ToListAsync(cancel);
        foreach (var json in nutrition)
        {
            foreach (var supplier in Suppliers(json))
            {
                suppliers.Add(supplier);
            }
        }

        // The slice families are records, not notes, so every note is a candidate for deletion.
        var all = await db.Notes.AsNoTracking()
            .Select(n => new { n.Path, n.Title, n.FrontmatterJson })
            .ToListAsync(cancel);
        var keep = new HashSet<string>(StringComparer.Ordinal);
        foreach (var note in all)
        {
            // A company is kept only when its title matches exactly (ordinal) and its frontmatter
            // type is company; a non-company note with that title still goes.
            if (suppliers.Contains(note.Title) && TypeOf(note.FrontmatterJson) == "company")
            {
                keep.Add(note.Path);
            }
        }

        var doomed = all.Select(n => n.Path).Where(p => !keep.Contains(p)).ToList();
        // Paths go in chunks of 500 so each delete stays under SQLite's limit on bound parameters.
        foreach (var chunk in doomed.Chunk(500))
        {
            var placeholders = new string[chunk.Length];
            for (var i = 0; i < chunk.Length; i++)
            {
                // Each placeholder becomes a parameter, e.g. a chunk of 3 gives "{0}, {1}, {2}".
                placeholders[i] = "{" + i + "}";
            }
            await db.Database.ExecuteSqlRawAsync(
                "delete from \"Notes\" where \"Path\" in (" + string.Join(", ", placeholders) + ")", chunk, cancel);
        }
        // Records outside the slice families go too, and every other table with them; of the
        // contacts, the companies a slice record names stay, matched by title as the notes are.
        await db.Records.Where(r => !Entities.Contains(r.Family)).ExecuteDeleteAsync(cancel);
        await db.Contacts.Where(c => c.Kind != "company" || !suppliers.Contains(c.Title)).ExecuteDeleteAsync(cancel);
        foreach (var table in db.Model.GetEntityTypes().Select(t => t.GetTableName()).Where(t => t is not ("Records" or "Notes" or "Contacts")))
            await db.Database.ExecuteSqlRawAsync("delete from \"" + table + "\"", cancel);
        // Reports what the copy holds: the slice's records, and the companies, the only notes and
        // contacts left, a company with both a note and a contact at one path counted once.
        return new FoodSpaceCopy(await db.Records.CountAsync(cancel),
            await db.Notes.Select(n => n.Path).Union(db.Contacts.Select(c => c.Path)).CountAsync(cancel));
    }

    private static IEnumerable<string> Suppliers(string json)
    {
        // Malformed JSON throws here and fails the whole prune, unlike TypeOf, which tolerates it.
        using var document = JsonDocument.Parse(json);
        foreach (var name in new[] { "supplierTitle", "companyTitle" })
        {
            // Either field may name a supplier; an empty string or a non-string value names none.
            if (document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                && value.GetString() is { Length: > 0 } title)
            {
                yield return title;
            }
        }
    }

    private static string? TypeOf(string? frontmatter)
    {
        if (frontmatter == null)
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(frontmatter);
            // A frontmatter that is not an object, or has no string type, yields null and so never
            // counts as a company.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("type", out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
