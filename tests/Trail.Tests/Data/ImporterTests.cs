/*
 * Writes a seed folder of three JSON files that share one header, loads it with SeedFolder.Load
 * and imports it with Importer.ImportAsync. The notes file supplies the note bodies, the nodatrail
 * file an area record and a task line, and the apertrail file a person record. The test then finds
 * each of these through the database's readers, and a second import into the same database is
 * refused.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Trail.Data;
using Trail.Engine.Seed;
using Xunit;

namespace Trail.Tests.Data;

/// <summary>A seed folder imported the way --seed does it (job C8): loaded, then written by Importer.</summary>
public sealed class ImporterTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("trail-seed-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_root, recursive: true);
    }

    private string Seed()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_root, "seed")).FullName;
        // Each file is the common header followed by the keys of its body; ToDictionary would
        // throw if a body repeated a header key.
        void Write(string name, string source, object body) => File.WriteAllText(Path.Combine(folder, name),
            JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["format"] = SeedFolder.Format, ["version"] = SeedFolder.SupportedVersion, ["source"] = source,
                ["sourceVersion"] = "1.0", ["generatedAt"] = "2026-03-01T00:00:00Z",
            }.Concat((Dictionary<string, object>)body).ToDictionary()));
        Write("notes.json", SeedFolder.NotesSource, new Dictionary<string, object>
        {
            ["notes"] = new[]
            {
                new { path = "Areas/Home.md", title = "Home", body = "The house." },
                new { path = "Days/2026-03-01.md", title = "2026-03-01", body = "- [ ] buy milk" },
            },
        });
        Write("nodatrail.json", "nodatrail", new Dictionary<string, object>
        {
            ["families"] = new { area = new[] { new { path = "Areas/Home.md", record = new { title = "Home" } } } },
            ["lines"] = new
            {
                task = new[] { new { path = "Days/2026-03-01.md", line = 1, record = new { raw = "- [ ] buy milk", text = "buy milk", status = "todo" } } },
            },
        });
        Write("apertrail.json", "apertrail", new Dictionary<string, object>
        {
            ["families"] = new { person = new[] { new { path = "Humans/Ann.md", record = new { title = "Ann", spheres = new[] { "private" } } } } },
        });
        // A JSON file of another format sits in the folder, so Load has to pass over it.
        File.WriteAllText(Path.Combine(folder, "other.json"), """{ "format": "something else" }""");
        return folder;
    }

    [Fact]
    public async Task ASeedFolderIsImportedOnceAndItsRecordsAreFound()
    {
        var file = Path.Combine(_root, "home", "nodatrail.db");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var seed = SeedFolder.Load(Seed());
        await using (var db = TrailDb.Open(file))
        {
            var summary = await Importer.ImportAsync(db, seed, DateTimeOffset.Now);
            // Two notes, two records (the area and the person) and one task.
            Assert.Equal((2, 2, 1), (summary.Notes, summary.Records, summary.Tasks));
        }
        await using (var db = TrailDb.Open(file))
        {
            var para = await db.ParaAsync();
            Assert.Equal("Home", Assert.Single(para.Board.Areas).Title);
            // The area's id is the one Mapping.RecordUid gives for its family and path.
            Assert.Equal(Mapping.RecordUid("area", "Areas/Home.md"), para.Ids["Areas/Home.md"]);
            var task = Assert.Single(await db.TasksAsync());
            Assert.Equal(("buy milk", "Days/2026-03-01.md", 1), (task.Text, task.Path, task.Line));
            Assert.Equal("The house.", await db.OwnTextAsync("Areas/Home.md"));
            // The person's spheres come from the apertrail record, since no note describes that
            // person.
            Assert.Equal(["private"], Assert.Single(await db.ContactsAsync()).Spheres);
            // A second import into the same database is refused and leaves it as it was.
            await Assert.ThrowsAsync<InvalidOperationException>(() => Importer.ImportAsync(db, seed, DateTimeOffset.Now));
            Assert.Single((await db.ParaAsync()).Board.Areas);
        }
    }
}
