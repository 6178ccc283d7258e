/*
 * Computes dashboard figures from an already loaded board. Trips tallies trips by effective
 * status, picks the nearest upcoming departure, and builds a budget for that trip only. Places
 * counts visited countries, landmarks, fully captured photo spots and vehicles. If today fails to
 * parse, there is no next trip and so no budget.
 */
using Trail.Engine.Ledger;
using Trail.Engine.Travel.Costs;

namespace Trail.Engine.Travel;

/// <summary>Aggregations for dashboards — pure arithmetic over the models, nothing is read twice.</summary>
public static class TravelStats
{
    /// <summary>Trip counts per effective status, the next upcoming trip, and its totals.</summary>
    public static TripDashboardStats Trips(TravelBoard board, string today, string homeCurrency = "CHF")
    {
        // Every known status starts at zero so empty statuses still show; a null status or one
        // outside TravelStatuses.All is not counted.
        var counts = TravelStatuses.All.ToDictionary(s => s, _ => 0, StringComparer.Ordinal);
        foreach (var trip in board.Trips)
        {
            if (trip.EffectiveStatus is { } status && counts.ContainsKey(status))
            {
                counts[status]++;
            }
        }
        var next = Next(board.Trips, today);
        return new TripDashboardStats(counts, next, next is null ? null : Budget(board, next.Trip, homeCurrency));
    }

    static NextTrip? Next(IEnumerable<Trip> trips, string today)
    {
        if (IsoDays.ParseTitle(today) is not { } now)
        {
            return null;
        }
        NextTrip? best = null;
        foreach (var trip in trips)
        {
            if (!TravelStatuses.IsUpcoming(trip.EffectiveStatus) || string.IsNullOrEmpty(trip.Departure))
            {
                continue;
            }
            // Only the departure's date prefix is parsed; a departure that does not parse is
            // skipped rather than failing the dashboard.
            if (IsoDays.ParseTitle(RelativeDays.DatePrefix(trip.Departure)) is not { } departure)
            {
                continue;
            }
            var days = IsoDays.DaysBetween(now, departure);
            // A trip leaving today counts (0 days), but past departures do not; the strict
            // less-than keeps the earlier trip in board order on a tie, so two trips both 3 days
            // out yield the first.
            if (days >= 0 && (best is null || days < best.DaysUntil))
            {
                best = new NextTrip(trip, days);
            }
        }
        return best;
    }

    /// <summary>Priced-total-vs-committed is the statement a prospective trip wants at a glance.</summary>
    static NextTripBudget? Budget(TravelBoard board, Trip trip, string homeCurrency)
    {
        var cards = board.BookingsFor(trip);
        var lines = TripCostTotalsCalculator.Budget(trip);
        // With no bookings and no budget lines the budget is null, not a zero total.
        if (cards.Count == 0 && lines.Count == 0)
        {
            return null;
        }
        var rates = TripCostTotalsCalculator.Rates(trip);
        var totals = TripCostTotalsCalculator.Compute(
            cards, lines, rates, TripCosts.CurrencyOf(trip, homeCurrency));
        return new NextTripBudget(totals.Currency, totals.PlannedTotal, totals.CommittedConverted);
    }

    /// <summary>Counts the dashboards show, without reloading anything.</summary>
    public static PlaceDashboardStats Places(TravelBoard board)
    {
        var landmarks = board.Places.Where(p => p.Kind == "landmark").ToList();
        var spots = board.Places.Where(p => p.Kind == "photospot").ToList();
        // A photo spot counts as captured only if it has at least one motif and all its motifs are
        // captured; a spot with no motifs never counts.
        return new PlaceDashboardStats(
            CountriesVisitedCount: board.Countries.Count(c => Visits.ForCountry(c, board).Visited),
            CountriesTotalCount: board.Countries.Count,
            LandmarksVisitedCount: landmarks.Count(l => l.Visited),
            LandmarksTotalCount: landmarks.Count,
            PhotoSpotsCapturedCount: spots.Count(s => s.PhotoSpot is { Motifs.Count: > 0 } d && d.Motifs.All(m => m.Captured)),
            PhotoSpotsTotalCount: spots.Count,
            VehiclesTotalCount: board.Vehicles.Count);
    }
}
