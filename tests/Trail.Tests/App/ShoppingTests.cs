using Trail.Data;
using Trail.Tests.Cli;
using TrailApp.Services;
using TrailApp.ViewModels;
using Xunit;

namespace Trail.Tests.App;

/// <summary>The purchase sheet and its product batch, as the money screen joins them.</summary>
[Collection(AppHome.Name)]
public sealed class ShoppingTests
{
    [Fact]
    public async Task APurchasesLinesBecomeProductsThroughTheBatchSheet()
    {
        var money = new MoneyViewModel(() => Task.CompletedTask);
        var sheet = money.PurchaseSheet;
        sheet.OpenNew(MoneyContext.Empty, "2026-12-14");
        sheet.Company = "Migros";
        // A name without a size stages a row the user sizes; one with a size stages its package.
        sheet.Items[0].Name = "Rye bread";
        sheet.AddItemCommand.Execute(null);
        sheet.Items[1].Name = "Oat milk 1 l";

        sheet.MakeProductsCommand.Execute(null);
        var batch = money.ProductBatch;
        Assert.True(batch.IsOpen);
        batch.Rows[0].SizeText = "500";
        batch.ChooseAllCommand.Execute(null);
        await batch.SaveCommand.ExecuteAsync(null);

        Assert.False(batch.IsOpen);
        Assert.All(sheet.Items, item => Assert.True(item.IsLinked));
        await using var db = AppServices.OpenDb();
        var made = (await ProductStore.ProductsAsync(db)).Products.Where(p => p.Title is "Rye bread" or "Oat milk");
        Assert.Equal(2, made.Count());
    }
}
