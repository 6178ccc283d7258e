using Trail.Engine.Ledger;
using Trail.Engine.Text;

namespace Trail.Engine.Travel.Costs;

/// <summary>
/// The finance model the trip page renders: bookings and their currency totals, the
/// expense estimates with their itemised lines, the estimate & budget totals, and who
/// owes whom. A pure fold of a trip and its bookings — no I/O, no "now" — built by
/// <see cref="For"/> from the catalogue's bookings, the trip's plan and participants,
/// and its stated rates.
/// </summary>
public sealed record TripCosts(
    // The trip's currency (Trip.Currency, else the home currency).
    string Currency,
    // The trip's bookings, in catalogue order.
    IReadOnlyList<TravelBooking> Bookings,
    // Every cost estimate of the trip.
    IReadOnlyList<ItemEstimate> Estimates,
    // The estimate lines of the overview.
    IReadOnlyList<EstimateLine> EstimateLines,
    // The overview totals over the bookings and the estimate lines.
    TripCostTotals Totals,
    // Who paid and who owes.
    TripSettlement Settlement,
    // The optional estimates.
    IReadOnlyList<ItemEstimate> OptionalItems,
    // The sum of the optional estimates in the trip's currency.
    decimal? OptionalTotal,
    // The planned estimates, grouped by category.
    IReadOnlyList<PlannedLine> PlannedByCategory,
    // The total of the planned categories.
    decimal? PlannedTotal,
    // Each listed person's share of the planned estimates, item by item.
    IReadOnlyList<PersonShare> PerPerson)
{
    /// <summary>The trip's budget currency, defaulting to the home one.</summary>
    public static string CurrencyOf(Trip trip, string homeCurrency) =>
        trip.Currency ?? homeCurrency;

    /// <summary>
    /// Builds a trip's finance from every booking in the catalogue. The default
    /// home currency is CHF.
    /// </summary>
    public static TripCosts For(
        Trip trip,
        IEnumerable<TravelBooking> allBookings,
        string homeCurrency = "CHF")
    {
        var currency = CurrencyOf(trip, homeCurrency);
        // Bookings match the trip by exact title; a booking whose title differs in case or spacing
        // falls outside this trip.
        var tripBookings = allBookings
            .Where(b => b.TripTitle == trip.Title)
            .ToList();
        var budget = TripCostTotalsCalculator.Budget(trip);
        var rates = TripCostTotalsCalculator.Rates(trip);
        var estimates = Trail.Engine.Travel.Costs.Estimates.ForTrip(trip);
        var estimateLines = Trail.Engine.Travel.Costs.Estimates.Lines(trip, tripBookings);

        // The estimate lines are counted alongside the bookings in the totals, but settlement only
        // sees real bookings, so an estimate never makes anyone owe or be owed.
        var countedBookings = tripBookings.Concat(estimateLines.Select(line => line.Booking)).ToList();
        var totals = TripCostTotalsCalculator.Compute(countedBookings, budget, rates, currency);
        // Settlement and per-person shares take the roster as given; an empty roster leaves
        // bookings without ForTitles unsplit.
        var settlement = Settlements.Compute(tripBookings, trip.PersonTitles, currency, rates);
        IReadOnlyList<ItemEstimate> optional = Trail.Engine.Travel.Costs.Estimates.Optional(estimates);
        // The optional total is computed from the trip itself rather than from the optional list
        // above, so both must agree on what counts as optional.
        var optionalTotal = Trail.Engine.Travel.Costs.Estimates.OptionalTotal(trip, currency);
        var plannedByCategory = Trail.Engine.Travel.Costs.Estimates.PlannedByCategory(trip.Budget, Trail.Engine.Travel.Costs.Estimates.Planned(estimates), currency);
        // The planned total derives from the grouped categories, not straight from the estimates,
        // so it matches what the category rows show.
        var plannedTotal = Trail.Engine.Travel.Costs.Estimates.PlannedTotal(plannedByCategory);
        var perPerson = Settlements.PerPerson(estimates, trip.PersonTitles, currency);

        return new TripCosts(
            currency,
            tripBookings,
            estimates,
            estimateLines,
            totals,
            settlement,
            optional,
            optionalTotal,
            plannedByCategory,
            plannedTotal,
            perPerson);
    }
}

/// <summary>One line of a planned budget: a category and its value in the trip's currency.</summary>
public sealed record BudgetLine(string Category, decimal Amount);
