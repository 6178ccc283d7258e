/*
 * Enters two bills, then feeds a semicolon-separated payments file whose amounts match them. It
 * leaves one payment unticked in the preview, marks the rest, and checks in the database that only
 * the ticked bill got today as its payment date.
 */
using Trail.Data;
using Trail.Tests.Cli;
using TrailApp.Services;
using TrailApp.ViewModels;
using Xunit;

namespace Trail.Tests.App;

/// <summary>The bank's payments matched against open bills, as the money screen marks them.</summary>
[Collection(AppHome.Name)]
public sealed class PendingPaymentsTests
{
    [Fact]
    public async Task AnUntickedPaymentLeavesItsBillOpen()
    {
        var money = new MoneyViewModel(() => Task.CompletedTask);
        var today = AppServices.Today;
        foreach (var (company, amount) in new[] { ("Gasverbund", "84.20"), ("Wasserwerk", "31.50") })
        {
            money.Bill.OpenNew(MoneyContext.Empty, today);
            money.Bill.Company = company;
            money.Bill.AmountText = amount;
            await money.Bill.SaveCommand.ExecuteAsync(null);
        }
        var file = Path.Combine(AppHome.Fresh("pending"), "payments.csv");
        // Outgoing payments carry negative amounts, matched here against the bills' positive 84.20
        // and 31.50.
        await File.WriteAllTextAsync(file, $"Date;Name;Amount\n{today};Gasverbund;-84.20\n{today};Wasserwerk;-31.50\n");
        money.Pending.Open("CHF");
        money.Pending.File = file;
        await money.Pending.PreviewAsync();
        money.Pending.Rows.Single(r => r.Text == "Wasserwerk").IsMarked = false;
        await money.Pending.MarkCommand.ExecuteAsync(null);

        await using var db = AppServices.OpenDb();
        // ToDictionary throws if either company has more than one bill in the database.
        var entered = (await Stores.BillsAsync(db)).Where(b => b.Record.CompanyTitle is "Gasverbund" or "Wasserwerk")
            .ToDictionary(b => b.Record.CompanyTitle!, b => b.Record.PaymentEntered);
        Assert.Equal(today, entered["Gasverbund"]);
        Assert.Null(entered["Wasserwerk"]);
    }
}
