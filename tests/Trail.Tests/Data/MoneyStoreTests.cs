/*
 * Writes a bill through LocalWriter, giving its direction as the word from ExpenseVocabulary.Id,
 * and checks that BillsAsync reads back the title, the amount and the BillDirection value.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Trail.Data;
using Trail.Engine.Money;
using Trail.Sync;
using Xunit;

namespace Trail.Tests.Data;

/// <summary>Money records written the way the bill sheet writes them, read back by the stores.</summary>
public sealed class MoneyStoreTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("trail-money-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_home, recursive: true);
    }

    [Fact]
    public async Task ABillKeepsItsDirectionWordAndReadsBack()
    {
        await using var db = TrailDb.Open(Path.Combine(_home, "nodatrail.db"));
        await new LocalWriter(db).AddAsync("bill", new Dictionary<string, JsonElement>
        {
            ["title"] = JsonSerializer.SerializeToElement("Rent"),
            ["amount"] = JsonSerializer.SerializeToElement(1200m),
            ["direction"] = JsonSerializer.SerializeToElement(ExpenseVocabulary.Id(BillDirection.Outgoing)),
        });
        await db.SaveChangesAsync();

        var bill = Assert.Single(await db.BillsAsync()).Record;
        Assert.Equal(("Rent", 1200m, BillDirection.Outgoing), (bill.Title, bill.Amount, bill.Direction));
    }
}
