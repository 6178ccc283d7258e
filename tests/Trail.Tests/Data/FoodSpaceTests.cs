using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Seed;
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
                    Note("Companies/Chef Co.md", "Chef Co", new { type = "company" }),
                    Note("Companies/Bank.md", "Bank", new { type = "company" }),
                    Note("Diary.md", "Diary", null),
                ],
            },
            Sections = new Dictionary<string, SectionFile>(),
        };
        await using (var db = TrailDb.Open(desk))
        {
            await Importer.ImportAsync(db, seed, DateTimeOffset.Now);
            db.Records.Add(new RecordRow { Source = SafeStore.Source, Family = SafeStore.Family, Path = "", Json = """{ "title": "pin" }""" });
            await db.SaveChangesAsync();
        }

        var family = Path.Combine(_root, "family", "nodatrail.db");
        var made = await FoodSpace.MakeAsync(desk, family);

        Assert.Equal((1, 1), (made.Records, made.Companies));
        await using (var db = TrailDb.Open(family))
        {
            var food = await db.FoodAsync();
            Assert.Equal(("Curry", "Chef Co"), (Assert.Single(food.Board.Meals).Title, Assert.Single(food.Board.Companies).Title));
            Assert.Empty(await SafeStore.ReadAsync(db));
            Assert.Equal(["Companies/Chef Co.md"], await db.Notes.Select(n => n.Path).ToListAsync());
        }
        await using (var db = TrailDb.Open(desk))
            Assert.Equal(4, await db.Notes.CountAsync());
    }
}
