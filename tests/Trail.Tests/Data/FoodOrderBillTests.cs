/*
 * A mealOrder record is written through LocalWriter with the same field names the order sheet
 * uses. It is read back as a meal purchase and turned into a bill with Bills.DraftFor, to check
 * that discount, shipping and VAT survive the way in. A second test opens the delivery sheet on a
 * board holding thirteen orders and checks that the order the delivery names is still listed and
 * ticked.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Trail.Data;
using Trail.Engine.Food;
using Trail.Engine.Money;
using Trail.Engine.Seed;
using Trail.Sync;
using Xunit;

namespace Trail.Tests.Data;

/// <summary>A meal order written the way the order sheet writes it, made into a bill the way Finance drafts it.</summary>
public sealed class FoodOrderBillTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("trail-order-").FullName;

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_home, recursive: true);
    }

    /// <summary>
    /// Fields are serialized with the SeedFolder.Json options, so they take the same JSON form as
    /// the program's own records.
    /// </summary>
    private static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value, SeedFolder.Json);

    [Fact]
    public async Task AnOrdersDiscountShippingAndVatReachItsBill()
    {
        await using var db = TrailDb.Open(Path.Combine(_home, "nodatrail.db"));
        await new LocalWriter(db).AddAsync("mealOrder", new Dictionary<string, JsonElement>
        {
            ["title"] = Json("2026-12-14-1001"),
            ["number"] = Json("1001"),
            ["companyTitle"] = Json("Kochwerk"),
            ["orderDate"] = Json("2026-12-14"),
            ["priceCurrency"] = Json("CHF"),
            ["discount"] = Json(2m),
            ["shipping"] = Json(5m),
            ["vatRate"] = Json(8.1m),
            ["vatAmount"] = Json(1.16m),
            ["selections"] = Json(new[] { new OrderSelection("Anna", [new OrderLine("Lasagne", 12.5m, null, null)]) }),
        });
        await db.SaveChangesAsync();

        // After saving, the order comes back through MealPurchasesAsync with all four money fields
        // unchanged.
        var purchase = Assert.Single(await db.MealPurchasesAsync()).Record;
        Assert.Equal((2m, 5m, 8.1m, 1.16m), (purchase.Discount, purchase.Shipping, purchase.VatRate, purchase.VatAmount));
        var bill = Bills.DraftFor(purchase, []);
        // Worked numbers: one line at 12.5, less the 2 discount, plus 5 shipping, gives 15.5. The
        // 1.16 VAT amount is not added on top. The reference is the order number.
        Assert.Equal((15.5m, "CHF", "1001", "Kochwerk"), (bill.Amount, bill.Currency, bill.Reference, bill.CompanyTitle));
    }

    /// <summary>A delivery opened again while more than twelve orders wait still lists and ticks the order it names, so saving keeps the link.</summary>
    [Fact]
    public void AReopenedDeliveryKeepsTheOrderItNames()
    {
        var named = new MealOrder { Title = "2026-11-30-0999" };
        var delivery = new MealDelivery { Title = "2026-12-01", DeliveryDate = "2026-12-01", Path = "d.md", OrderTitles = [named.Title] };
        // Twelve other orders come first and the named order is the thirteenth, so the delivery's
        // link points past the first twelve.
        var board = new FoodBoard { Orders = [.. Enumerable.Range(1, 12).Select(n => new MealOrder { Title = $"2026-12-{n:00}-1{n:000}" }), named], Deliveries = [delivery] };
        // The save callback does nothing, because this test only opens the sheet and never saves.
        var sheet = new TrailApp.ViewModels.DeliverySheetViewModel(() => Task.CompletedTask);
        sheet.Open(new StoredFood(board, new Dictionary<string, Guid>()), delivery, null);
        Assert.Contains(sheet.Orders, o => o.Order == named && o.IsChecked);
    }
}
