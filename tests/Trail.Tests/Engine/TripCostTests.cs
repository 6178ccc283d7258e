/*
 * Checks trip cost maths: settlements between payers, committed and paid totals against a budget,
 * estimates derived from a planned trip, per-person shares, and TripCosts, which combines bookings
 * with the estimates they have not yet replaced. Amounts convert into CHF through stated rates.
 * Bookings in an unrated currency are counted aside rather than converted.
 */
using Trail.Engine.Travel;
using Trail.Engine.Travel.Costs;
using Xunit;

namespace Trail.Tests.Engine;

public class TripCostTests
{
    /// <summary>
    /// Builds a booking for the "Alps" trip. An empty ForTitles splits the booking among everyone,
    /// as the first settlement shows.
    /// </summary>
    static TravelBooking B(string payer, decimal? amount, string? currency = null, BookingStatus status = BookingStatus.Paid,
        BookingCategory category = BookingCategory.Other, string[]? forWhom = null) =>
        new() { Title = "x", TripTitle = "Alps", PayerTitle = payer, Amount = amount, Currency = currency, Status = status, Category = category, ForTitles = forWhom ?? [] };

    /// <summary>
    /// One EUR counts as 0.9 CHF: the 50 EUR booking settles as 45.
    /// </summary>
    static readonly StatedRate[] Rates = [new("EUR", 0.9m)];

    [Fact]
    public void SettlementConvertsSplitsAndSkipsCancelledRefundedAndUnratedBookings()
    {
        // Counted bookings: Ann 100 and Ben 50 EUR = 45, so 145 in all. Each owes 72.50, giving
        // Ann 100 - 72.50 = 27.5 and Ben 45 - 72.50 = -27.5. The cancelled and refunded bookings
        // are skipped, and the USD booking has no rate.
        var settlement = Settlements.Compute(
        [
            B("Ann", 100m),
            B("Ben", 50m, "EUR"),
            B("Ann", 500m, status: BookingStatus.Cancelled),
            B("Ben", 80m, status: BookingStatus.Refunded),
            B("Ann", 20m, "USD"),
        ], ["Ann", "Ben"], "CHF", Rates);

        Assert.Equal([("Ann", 27.5m), ("Ben", -27.5m)], settlement.Balances.Select(b => (b.Person, b.Balance)));
        Assert.Equal(new Transfer("Ben", "Ann", 27.5m), Assert.Single(settlement.Transfers));
        Assert.Equal(["USD"], settlement.UnconvertedCurrencies);
        Assert.Equal(2, settlement.PayerCount);
    }

    [Fact]
    public void SettlementSplitsABookingOnlyAmongItsOwnPeopleAndAbsorbsTheRoundingCent()
    {
        // Split three ways: Ann 100 - 33.33 = 66.67, Ben and Cy -33.33 each, leaving 0.01 over,
        // which trims Ann to 66.66. Dee is not named on the booking and owes nothing.
        var settlement = Settlements.Compute([B("Ann", 100m, forWhom: ["Ann", "Ben", "Cy"])], ["Ann", "Ben", "Cy", "Dee"], "CHF", []);

        // 33.33 owed three times leaves a cent over: the largest balance takes it.
        Assert.Equal(0m, settlement.Balances.Sum(b => b.Balance));
        Assert.Equal(66.66m, settlement.Balances.Single(b => b.Person == "Ann").Balance);
        Assert.Equal(0m, settlement.Balances.Single(b => b.Person == "Dee").Owed);
        Assert.Equal(66.66m, settlement.Transfers.Sum(t => t.Amount));
    }

    [Fact]
    public void TotalsCommitPaidAndBookedButNotCancelledAndConvertByStatedRate()
    {
        // Committed covers paid and booked: 100 + 200 EUR × 0.9 = 280. Paid is 100. The cancelled
        // flight is left out and the USD booking has no rate.
        var totals = TripCostTotalsCalculator.Compute(
        [
            B("Ann", 100m, category: BookingCategory.Flight),
            B("Ann", 200m, "EUR", BookingStatus.Booked, BookingCategory.Accommodation),
            B("Ann", 70m, status: BookingStatus.Cancelled, category: BookingCategory.Flight),
            B("Ann", 10m, "USD", BookingStatus.Booked, BookingCategory.Flight),
        ], [new BudgetLine("accommodation", 250m)], Rates, "CHF");

        Assert.Equal(280m, totals.CommittedConverted);
        Assert.Equal(100m, totals.PaidConverted);
        Assert.Equal(["USD"], totals.UnconvertedCurrencies);
        var stay = totals.ByCategory.Single(c => c.Category == BookingCategory.Accommodation);
        // Accommodation: planned 250, committed 180, variance 250 - 180 = 70. The cancelled
        // booking is still counted by status.
        Assert.Equal((250m, 180m, 70m), (stay.Planned, stay.Committed, stay.Variance));
        Assert.Equal(1, totals.StatusCounts[BookingStatus.Cancelled]);
    }

    /// <summary>
    /// The hut runs from night 1 to 4, so 3 × 100 = 300. The glacier costs 20 for each of the 3
    /// people, 60. The optional train costs 45.
    /// </summary>
    static Trip Plan() => new()
    {
        Title = "Alps",
        Currency = "CHF",
        PersonTitles = ["Ann", "Ben", "Cy"],
        Budget = [new TripBudgetLine("accommodation", 250m)],
        Nights = [new TripNight { AccommodationTitle = "Hut", CheckInDay = 1, CheckOutDay = 4, Cost = 100m, CostUnit = CostUnit.Night, Persons = ["Ann", "Ben"] }],
        Stops = [new TripStop { PlaceTitle = "Glacier", Cost = 20m, CostUnit = CostUnit.PerPerson }],
        Transport = [new TripLeg { Origin = "Bern", Destination = "Zermatt", Mode = "train", Cost = 45m, Optional = true }],
    };

    [Fact]
    public void EstimatesGrossUpByUnitAndKeepOptionalLinesOutOfThePlan()
    {
        var trip = Plan();
        var estimates = Estimates.ForTrip(trip);

        Assert.Equal(300m, estimates.Single(e => e.Category == BookingCategory.Accommodation).Amount);
        Assert.Equal(60m, estimates.Single(e => e.Category == BookingCategory.Ticket).Amount);
        Assert.Equal(45m, Estimates.OptionalTotal(trip, "CHF"));
        // The 250 budget line replaces the 300 hut estimate, and the ticket estimate of 60 is
        // kept. 250 + 60 = 310; the optional 45 is not in the plan.
        var plan = Estimates.PlannedByCategory(trip.Budget, Estimates.Planned(estimates), "CHF");
        Assert.Equal([("accommodation", 250m), ("ticket", 60m)], plan.Select(l => (l.Category, l.Amount)));
        Assert.Equal(310m, Estimates.PlannedTotal(plan));
    }

    [Fact]
    public void PerPersonSharesSplitEachPlannedLineAmongItsPeople()
    {
        var trip = Plan();
        // The hut's 300 is shared by Ann and Ben, 150 each, and the glacier's 20 applies to all
        // three. That gives Ann 170, Ben 170 and Cy 20.
        var shares = Settlements.PerPerson(Estimates.ForTrip(trip), trip.PersonTitles, "CHF");

        Assert.Equal([("Ann", 170m), ("Ben", 170m), ("Cy", 20m)], shares.Select(s => (s.Person, s.Total!.Value)));
        Assert.Equal(2, shares[0].Items.Single(i => i.Unit == CostUnit.Night).SharedBy);
    }

    [Fact]
    public void TripCostsCountEstimatesInTotalsButSettleOnlyRealBookings()
    {
        var trip = Plan();
        var hut = new TravelBooking { Title = "Hut", TripTitle = "Alps", PlaceTitle = "Hut", Amount = 280m, PayerTitle = "Ann", Status = BookingStatus.Paid, Category = BookingCategory.Accommodation };

        // Only bookings of the "Alps" trip are kept. The real hut booking takes the place of the
        // hut estimate.
        var costs = TripCosts.For(trip, [hut, B("Ann", 5m) with { TripTitle = "Other trip" }]);

        Assert.Equal([hut], costs.Bookings);
        // The hut is booked, so only the glacier estimate is still an estimate line.
        Assert.Equal(BookingCategory.Ticket, Assert.Single(costs.EstimateLines).Estimate.Category);
        // Committed: the 280 hut booking plus the 60 glacier estimate is 340. Settlement sees only
        // the 280 actually paid.
        Assert.Equal(340m, costs.Totals.CommittedConverted);
        Assert.Equal(280m, costs.Settlement.Balances.Sum(b => b.Paid));
    }
}
