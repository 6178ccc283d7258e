/*
 * Checks the money engine against a fixed today of 1 March 2024. It covers bill status, recurring
 * cost occurrences and totals, purchase line totals and delivery status, cheapest product offers,
 * pending payments matched to bills, and word search over purchases and bills.
 */
using Trail.Engine.Money;
using Xunit;

namespace Trail.Tests.Engine;

public class MoneyTests
{
    static readonly DateOnly Today = new(2024, 3, 1);

    [Fact]
    public void BillStatusFollowsPaidStatedAndDueDays()
    {
        // A paid date wins over a stated Overdue, and a stated Cancelled is kept. With no paid
        // date, a due date before today is Overdue, seven days ahead (8 March) is Due, and eight
        // days ahead (9 March) is Open.
        Assert.Equal(BillStatus.Paid, Bills.StatusOf("2024-02-01", "2024-01-01", BillStatus.Overdue, Today));
        Assert.Equal(BillStatus.Cancelled, Bills.StatusOf(null, "2024-01-01", BillStatus.Cancelled, Today));
        Assert.Equal(BillStatus.Overdue, Bills.StatusOf(null, "2024-02-29", null, Today));
        Assert.Equal(BillStatus.Due, Bills.StatusOf(null, "2024-03-08", null, Today));
        Assert.Equal(BillStatus.Open, Bills.StatusOf(null, "2024-03-09", null, Today));
        Assert.False(Bills.IsOutstanding(BillStatus.Paid));
    }

    [Fact]
    public void MonthlyCostKeepsItsDayAndStopsAtTheEnd()
    {
        // A monthly cost from 31 January falls back to 29 February in the leap year, then returns
        // to 31 March. The 30 April occurrence is after the 15 April end date. Total: 3 × 9.99 =
        // 29.97.
        var cost = new RecurringCost { Title = "Rent", Amount = 9.99m, StartDate = "2024-01-31", EndDate = "2024-04-15" };
        Assert.Equal(["2024-01-31", "2024-02-29", "2024-03-31"],
            RecurringCosts.OccurrencesBetween(cost, "2024-01-01", "2024-12-31").Select(o => o.Date));
        Assert.Equal(new ProjectedTotal(29.97m, 3), RecurringCosts.ProjectedTotalOf(cost, "2024-01-01", "2024-12-31"));
        // A paused cost yields no occurrences at all.
        Assert.Empty(RecurringCosts.OccurrencesBetween(cost with { Status = RecurringStatus.Paused }, "2024-01-01", "2024-12-31"));
    }

    [Fact]
    public void WeeklyAndOnceCadences()
    {
        // Every two weeks from 1 January gives 1, 15 and 29 January and 12 February. Only 15 and
        // 29 January fall inside 10 January to 10 February.
        var weekly = new RecurringCost { Cadence = RecurringCadence.Weekly, Interval = 2, StartDate = "2024-01-01" };
        Assert.Equal(["2024-01-15", "2024-01-29"], RecurringCosts.OccurrencesBetween(weekly, "2024-01-10", "2024-02-10").Select(o => o.Date));
        var once = new RecurringCost { Cadence = RecurringCadence.Once, StartDate = "2024-01-01" };
        // A one-off cost yields exactly one occurrence, however wide the window.
        Assert.Single(RecurringCosts.OccurrencesBetween(once, "2024-01-01", "2025-01-01"));
    }

    [Fact]
    public void PurchaseTotalsTakeDiscountWeightAndShipping()
    {
        // Milk: 1.50 × 4 = 6.00, less 10% = 5.40. Cheese is priced by weight: 22 per 1 kg × 0.412
        // kg = 9.064, which the line total gives as 9.05. A line with no price adds nothing.
        var purchase = new Purchase
        {
            Items =
            [
                new ExpenseLine { Name = "Milk", Price = 1.50m, Quantity = 4, Discount = 10 },
                new ExpenseLine { Name = "Cheese", Price = 22m, Amount = 0.412m, Per = 1m, AmountUnit = "kg" },
                new ExpenseLine { Name = "Note" },
            ],
            Discount = 2m,
            Shipping = 5m,
            Amount = 17.45m,
        };
        Assert.Equal(5.40m, Totals.LineTotal(purchase.Items[0]));
        Assert.Equal(9.05m, Totals.LineTotal(purchase.Items[1]));
        // 5.40 + 9.05 = 14.45. Then 14.45 - 2 discount + 5 shipping = 17.45, which equals the
        // stated Amount, so the totals do not disagree.
        Assert.Equal(14.45m, Purchases.Subtotal(purchase));
        Assert.Equal(17.45m, Purchases.ComputedTotalOf(purchase));
        Assert.False(Purchases.TotalsDisagree(purchase));
        // VAT included in a gross of 119 at 19%: 119 × 19 / 119 = 19.00.
        Assert.Equal(19.00m, Totals.IncludedVatOf(119m, 19m, null));
    }

    [Fact]
    public void PurchaseStatusFollowsWhatTheDeliveriesCover()
    {
        // The stated status is Delivered, yet the deliveries decide the shown status.
        var purchase = new Purchase
        {
            Status = PurchaseStatus.Delivered,
            Items = [new ExpenseLine { Name = "Chair", Quantity = 2 }, new ExpenseLine { Name = "Table" }],
            Deliveries = [new PurchaseDelivery { Items = [new DeliveredLine("Chair", 2)] }],
        };
        // Both chairs arrived but the table did not, so the purchase shows as Partial.
        Assert.Equal(PurchaseShownStatus.Partial, Purchases.StatusOf(purchase));
        Assert.Equal(PurchaseShownStatus.Delivered, Purchases.StatusOf(purchase with
        {
            Deliveries = [.. purchase.Deliveries, new PurchaseDelivery { Items = [new DeliveredLine("Table")] }],
        }));
        // Returned is shown whatever was delivered. With no deliveries at all, the stated
        // Delivered is shown.
        Assert.Equal(PurchaseShownStatus.Returned, Purchases.StatusOf(purchase with { Status = PurchaseStatus.Returned }));
        Assert.Equal(PurchaseShownStatus.Delivered, Purchases.StatusOf(purchase with { Deliveries = [] }));
    }

    [Fact]
    public void OfferPricesCompareAfterTheShopDiscount()
    {
        // Offer A: 3.00 per kg. Offer B: 1.60 per 500 g is 3.20 per kg, and B's 10% shop discount
        // brings it to 2.88. So B is cheapest even though it is dearer before the discount.
        var product = new Product { Id = Guid.NewGuid(), Title = "Rice", Packages = [new ProductPackage("1kg", 1, 1m, ProductUnit.Kilogram), new ProductPackage("500g", 1, 500m, ProductUnit.Gram)] };
        ProductOffer[] offers =
        [
            new() { Product = product.Id, Company = "A", Package = "1kg", Price = 3.00m },
            new() { Product = product.Id, Company = "B", Package = "500g", Price = 1.60m },
        ];
        var best = Products.Cheapest(product, offers, "CHF", company => company == "B" ? 10m : null);
        Assert.Equal(("B", 2.88m), (best!.Value.Offer.Company, best.Value.PerUnit));
    }

    [Fact]
    public void PendingPaymentsMatchOpenBillsByAmountCompanyAndDay()
    {
        var read = PendingPayments.Read(
            "Date,Type,Name,Amount,Currency\n" +
            "2024-02-20,Payment,Hosting Corp invoice,-19.90,CHF\n" +
            "2024-02-21,Payment,Power Ltd,-80.00,CHF\n" +
            "2024-02-22,Payment,Unknown shop,-5.00,CHF\n" +
            "someday,Payment,Broken,-1.00,CHF\n" +
            "2024-02-23,Payment,Water Works,-30.00,\n");
        Assert.True(read.LooksRight);
        Assert.Equal(5, Assert.Single(read.Problems).Line);
        Bill[] bills =
        [
            new() { Title = "Hosting", CompanyTitle = "Hosting Corp", Amount = 19.90m, IssueDate = "2024-02-01", DueDate = "2024-03-01" },
            new() { Title = "Power Jan", CompanyTitle = "Power Ltd", Amount = 80m, DueDate = "2024-02-10" },
            new() { Title = "Power Feb", CompanyTitle = "Power Ltd", Amount = 80m, DueDate = "2024-03-10" },
            new() { Title = "Water", CompanyTitle = "Water Works", Amount = 30m, IssueDate = "2024-03-10", Currency = "CHF" },
        ];
        // Hosting matches by amount and company name, with the payment between issue and due date,
        // so it is Paid. Two open 80 bills from Power Ltd make that payment Ambiguous. Nothing
        // matches the unknown shop, so it is NoBill. The water bill is issued on 10 March, after
        // the 23 February payment, so it is OutsideExpected.
        var matches = PendingPayments.Match(read.Payments, bills, Today, "CHF");
        Assert.Equal([PendingMatchKind.Paid, PendingMatchKind.Ambiguous, PendingMatchKind.NoBill, PendingMatchKind.OutsideExpected],
            matches.Select(m => m.Kind));
        Assert.Same(bills[0], matches[0].Bill);
        // A bill already marked paid on the payment's date reports AlreadyRecorded rather than
        // Paid.
        Assert.Equal(PendingMatchKind.AlreadyRecorded,
            PendingPayments.Match(read.Payments.Take(1), [bills[0] with { PaidDate = "2024-02-20" }], Today, "CHF")[0].Kind);
    }

    [Fact]
    public void SearchNeedsEveryWordAndMarksTheLinesThatSayIt()
    {
        // Item 1 is linked to a product whose title, "Rice", is found only through the Title
        // lookup.
        var rice = Guid.NewGuid();
        var purchase = new Purchase
        {
            CompanyTitle = "Migros",
            Items = [new ExpenseLine { Name = "Basmati", Product = rice }, new ExpenseLine { Name = "Café crème" }],
        };
        string? Title(Guid id) => id == rice ? "Rice" : null;
        // A company-name hit matches the purchase but marks no items. "RICE" finds Basmati through
        // its product title regardless of case. The words match in any order. Every word must
        // match, so "coop" fails. Extra spaces are ignored.
        Assert.True(MoneySearch.Matches(purchase, "migros", Title));
        Assert.Empty(MoneySearch.MatchingItems(purchase, "migros", Title));
        Assert.Equal(["Basmati"], MoneySearch.MatchingItems(purchase, "RICE", Title).Select(i => i.Name));
        Assert.Equal(["Café crème"], MoneySearch.MatchingItems(purchase, "crème café", Title).Select(i => i.Name));
        Assert.False(MoneySearch.Matches(purchase, "rice coop", Title));
        Assert.True(MoneySearch.Matches(new Bill { Title = "Power", CompanyTitle = "City Works" }, " works  power "));
    }
}
