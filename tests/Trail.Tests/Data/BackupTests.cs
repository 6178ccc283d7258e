/*
 * Exercises Backups on a real SQLite file. Due reports whether a copy is needed, Take writes one
 * into the backup folder and List returns them. Restore first backs up the database it replaces
 * and then puts the copy back, and it refuses a copy whose migration history this build does not
 * know.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Xunit;

namespace Trail.Tests.Data;

/// <summary>Backups of the database file: taken, listed and restored (Settings, backup and restore).</summary>
public sealed class BackupTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("trail-backup-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections can keep the database file open, which would make the folder
        // delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_home, recursive: true);
    }

    private static RecordRow Safe(string title) => new()
    {
        Uid = Guid.NewGuid(), Source = SafeStore.Source, Family = SafeStore.Family, Path = "",
        Json = $$"""{ "title": "{{title}}" }""",
    };

    [Fact]
    public async Task ARestoreBringsBackTheCopyAndKeepsTheReplacedDatabase()
    {
        var file = Path.Combine(_home, "nodatrail.db");
        var folder = Path.Combine(_home, "backups");
        var now = new DateTime(2026, 3, 5, 9, 30, 0);
        await using (var db = TrailDb.Open(file))
        {
            db.Records.Add(Safe("bank"));
            await db.SaveChangesAsync();
        }
        // With no backup in the folder one is due; after Take at the same moment it is not.
        Assert.True(Backups.Due(folder, now));
        var copy = Backups.Take(file, folder, now);
        Assert.False(Backups.Due(folder, now));
        await using (var db = TrailDb.Open(file))
        {
            db.Records.Add(Safe("mail"));
            await db.SaveChangesAsync();
        }

        // The database now holds two records; Restore sets it aside as a new backup before putting
        // the one-record copy back, and List shows that set-aside copy first.
        var setAside = Backups.Restore(copy.Path, file, folder, now);

        Assert.Equal([setAside.Path, copy.Path], Backups.List(folder).Select(b => b.Path));
        await using var restored = TrailDb.Open(file);
        Assert.Equal(["bank"], (await SafeStore.ReadAsync(restored)).Select(n => n.Title));
    }

    [Fact]
    public void ACopyFromANewerVersionIsNotRestored()
    {
        var file = Path.Combine(_home, "nodatrail.db");
        var other = Path.Combine(_home, "other.db");
        using (TrailDb.Open(file)) { }
        using (var db = TrailDb.Open(other))
            db.Database.ExecuteSqlRaw("INSERT INTO __EFMigrationsHistory (MigrationId, ProductVersion) VALUES ('29991231000000_Later', '10.0.15')");
        Assert.Throws<BackupException>(() => Backups.Restore(other, file, Path.Combine(_home, "backups"), DateTime.Now));
    }
}
