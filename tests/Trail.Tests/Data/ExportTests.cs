/*
 * Writes a database holding two accounts, one safe record and one posting into a stream with
 * DataExport.WriteAsync, then reads the stream into a second, empty database. ReadAsync returns
 * the number of rows it inserted and throws when the target already holds data.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Ledger;
using Xunit;

namespace Trail.Tests.Data;

/// <summary>The data export (Settings, export): every table written to one file and read into an empty database.</summary>
public sealed class ExportTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("trail-export-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_home, recursive: true);
    }

    [Fact]
    public async Task AnExportReadsBackIntoAnEmptyDatabaseAndNotIntoAFullOne()
    {
        using var file = new MemoryStream();
        await using (var db = TrailDb.Open(Path.Combine(_home, "a.db")))
        {
            // The null! passes no path and only silences the nullable check.
            db.Accounts.AddRange(new Account { Number = 1000, Title = "Bank", Kind = AccountKind.Asset }.ToRow(null!),
                new Account { Number = 4000, Title = "Food", Kind = AccountKind.Expense }.ToRow(null!));
            db.Records.Add(new RecordRow { Source = SafeStore.Source, Family = SafeStore.Family, Path = "", Json = """{ "title": "pin" }""" });
            await db.SaveChangesAsync();
            await db.AddPostingAsync(new PostingDraft("2026-03-05", 4000, 1000, 2.50m, null, "Bread"));
            await DataExport.WriteAsync(db, file, DateTimeOffset.Now);
        }

        await using var other = TrailDb.Open(Path.Combine(_home, "b.db"));
        // Writing leaves the memory stream at its end, so it is rewound before each read.
        file.Position = 0;
        // Five rows in all, from the two accounts, the record and what AddPostingAsync stored.
        Assert.Equal(5, await DataExport.ReadAsync(other, file));
        Assert.Equal("pin", Assert.Single(await SafeStore.ReadAsync(other)).Title);
        Assert.Equal(2.5m, Assert.Single((await other.LedgerAsync()).Postings).Amount);
        file.Position = 0;
        await Assert.ThrowsAsync<InvalidOperationException>(() => DataExport.ReadAsync(other, file));
    }
}
