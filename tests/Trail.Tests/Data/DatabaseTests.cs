/*
 * Each test works in its own temporary folder and opens the database file there through
 * TrailDb.Open, then closes it and judges the file again with TrailDb.Stand or a second Open. One
 * test writes accounts and a posting and reads them back as a ledger. Others rewrite
 * __EFMigrationsHistory by hand to make the file look as if a newer or older build had written it.
 * Dispose clears the SQLite connection pools before deleting the folder, because pooled
 * connections can still hold the file open.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Ledger;
using Xunit;

namespace Trail.Tests.Data;

/// <summary>The database as the program opens it (TrailDb.Open on the file in a fresh data folder).</summary>
public sealed class DatabaseTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("trail-data-").FullName;
    private string File => Path.Combine(_home, "nodatrail.db");

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_home, recursive: true);
    }

    /// <summary>
    /// Replaces every row of the migration history with the given ids, so the next Stand or Open
    /// sees only these migrations as applied.
    /// </summary>
    private static void History(TrailDb db, params string[] ids)
    {
        db.Database.ExecuteSqlRaw("DELETE FROM __EFMigrationsHistory");
        foreach (var id in ids)
            db.Database.ExecuteSqlRaw("INSERT INTO __EFMigrationsHistory (MigrationId, ProductVersion) VALUES ({0}, '10.0.15')", id);
    }

    [Fact]
    public async Task AFreshFolderGetsEveryTableAndStoresReadBackWhatIsWritten()
    {
        await using (var db = TrailDb.Open(File))
        {
            // SqlQueryRaw<string> maps a single column named Value, hence the alias.
            var tables = db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToList();
            // Every entity type in the model must have its table in the fresh file, so Open has to
            // create the whole schema.
            Assert.All(db.Model.GetEntityTypes(), type => Assert.Contains(type.GetTableName(), tables));
            db.Accounts.AddRange(
                new Account { Number = 1000, Title = "Bank", Kind = AccountKind.Asset }.ToRow("Accounts/1000.md"),
                new Account { Number = 4000, Title = "Food", Kind = AccountKind.Expense }.ToRow("Accounts/4000.md"));
            await db.SaveChangesAsync();
            // The draft's lower-case "eur" and padded " Groceries " come back as "EUR" and
            // "Groceries", and its date 2026-03-05 puts it in the journal for 2026-03.
            await db.AddPostingAsync(new PostingDraft("2026-03-05", 4000, 1000, 12.5m, "eur", " Groceries "));
        }
        // Once the first connection is closed, the file's migrations match this build exactly.
        Assert.Equal(SchemaStand.Same, TrailDb.Stand(File));
        await using (var db = TrailDb.Open(File))
        {
            var ledger = await db.LedgerAsync();
            Assert.Equal([1000, 4000], ledger.Accounts.Select(a => a.Number));
            var journal = Assert.Single(ledger.Journals);
            Assert.Equal("Journal/2026/2026-03.md", journal.Path);
            var posting = Assert.Single(journal.Postings);
            Assert.Equal(("Groceries", "EUR", 12.5m), (posting.Text, posting.Currency, posting.Amount));
        }
    }

    /// <summary>
    /// Only "2023-12.md" sits at the top level, yet the new month still gets a year folder:
    /// "2024/2024-01.md".
    /// </summary>
    [Fact]
    public void ANewMonthBesideATopLevelJournalGoesIntoAYearFolder()
        => Assert.Equal("2024/2024-01.md", Postings.JournalPathFor("2024-01", ["2023-12.md"]));

    [Fact]
    public void ADatabaseWithMigrationsThisBuildDoesNotKnowIsRefused()
    {
        // The baseline plus an id this build does not have is reported as Newer, and Open throws
        // instead of touching the file.
        using (var db = TrailDb.Open(File)) History(db, LegacyMigrations.Baseline, "29991231000000_Later");
        Assert.Equal(SchemaStand.Newer, TrailDb.Stand(File));
        Assert.Throws<NewerDatabaseException>(() => TrailDb.Open(File));
    }

    [Fact]
    public void AnOldHistoryIsRenamedWhenWholeAndRefusedWhenPartial()
    {
        // When every legacy id is present, the next Open leaves only the baseline in the history.
        // With just the first three, the file is Older and Open throws.
        using (var db = TrailDb.Open(File)) History(db, [.. LegacyMigrations.All]);
        using (var db = TrailDb.Open(File))
            Assert.Equal([LegacyMigrations.Baseline], db.Database.GetAppliedMigrations());

        using (var db = TrailDb.Open(File)) History(db, [.. LegacyMigrations.All.Take(3)]);
        Assert.Equal(SchemaStand.Older, TrailDb.Stand(File));
        Assert.Throws<OutdatedDatabaseException>(() => TrailDb.Open(File));
    }
}
