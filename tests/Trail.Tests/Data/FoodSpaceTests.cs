/*
 * Builds a desk database from a seed holding a meal note and an unrelated note, adds a safe record
 * and two company contacts, and runs FoodSpace.MakeAsync to write a family copy. The copy must
 * keep only the meal and the company the meal names as its supplier, and it must drop notes and
 * safe records. The desk file must be left unchanged.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Seed;
using Trail.Sync;
using Xunit;

namespace Trail.Tests.Data;

/// <summary>The family food space (Food): a copy of the database cut down to the food and the companies it names.</summary>
public sealed class FoodSpaceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("trail-food-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// A null frontmatter leaves the note without one, as the plain second note needs.
    /// </summary>
    private static RawNote Note(string path, string title, object? frontmatter) => new()
    {
        Path = path, Title = title, Body = "",
        Frontmatter = frontmatter is null ? null : JsonSerializer.SerializeToElement(frontmatter),
    };

    [Fact]
    public async Task TheCopyHoldsTheFoodAndTheCompaniesItNamesAndNothingElse()
    {
        var desk = Path.Combine(_root, "nodatrail.db");
        var seed = new SeedFolder
        {
            Manifest = new NotesManifest
            {
                Format = SeedFolder.Format, Version = SeedFolder.SupportedVersion, Source = SeedFolder.NotesSource,
                SourceVersion = "1", GeneratedAt = "2026-03-01T00:00:00Z",
                Notes =
                [
                    Note("Food/Curry.md", "Curry", new { type = "meal", supplier = "[[Chef Co]]" }),
                    Note("Diary.md", "Diary", null),
                ],
            },
            Sections = new Dictionary<string, SectionFile>(),
        };
        await using (var db = TrailDb.Open(desk))
        {
            await Importer.ImportAsync(db, seed, DateTimeOffset.Now);
            db.Records.Add(new RecordRow { Source = SafeStore.Source, Family = SafeStore.Family, Path = "", Json = """{ "title": "pin" }""" });
            // Companies are made as People makes them: contacts of kind company.
            foreach (var title in new[] { "Chef Co", "Bank" })
                await new LocalWriter(db).AddAsync("contact", new Dictionary<string, JsonElement>
                {
                    ["kind"] = JsonSerializer.SerializeToElement("company"), ["title"] = JsonSerializer.SerializeToElement(title),
                });
            await db.SaveChangesAsync();
        }

        var family = Path.Combine(_root, "family", "nodatrail.db");
        // The family folder is never created here, so MakeAsync has to cope with a missing
        // directory.
        var made = await FoodSpace.MakeAsync(desk, family);

        // Records counts the one meal and Companies the one named supplier; the second company is
        // left out.
        Assert.Equal((1, 1), (made.Records, made.Companies));
        await using (var db = TrailDb.Open(family))
        {
            Assert.Equal("Curry", Assert.Single((await db.FoodAsync()).Board.Meals).Title);
            Assert.Empty(await SafeStore.ReadAsync(db));
            Assert.Empty(await db.Notes.ToListAsync());
            Assert.Equal(["Chef Co"], await db.Contacts.Select(c => c.Title).ToListAsync());
        }
        await using (var db = TrailDb.Open(desk))
            Assert.Equal((2, 2), (await db.Notes.CountAsync(), await db.Contacts.CountAsync()));
    }
}
