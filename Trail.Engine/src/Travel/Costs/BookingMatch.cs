using System.Collections.Generic;

namespace Trail.Engine.Travel.Costs;

/// <summary>How a booking is found: standing at a dated entry, or set against a trip.</summary>
public static class BookingMatch
{
    /// <summary>The bookings that stand at a dated entry: its title, compared folded.</summary>
    public static IReadOnlyList<TravelBooking> ForPlace(IEnumerable<TravelBooking> bookings, string placeTitle)
    {
        var key = Trail.Engine.Text.CaseFold.Fold(placeTitle);
        // An empty folded key matches nothing, so a blank title never picks up bookings with blank
        // place titles.
        return key == "" ? [] : [.. bookings.Where(b => Trail.Engine.Text.CaseFold.Fold(b.PlaceTitle) == key)];
    }

    /// <summary>The bookings with the given reference, compared folded.</summary>
    public static IReadOnlyList<TravelBooking> ForReference(IEnumerable<TravelBooking> bookings, string reference)
    {
        var key = Trail.Engine.Text.CaseFold.Fold(reference);
        // A blank reference returns nothing instead of every booking whose reference is also
        // blank.
        return key == "" ? [] : [.. bookings.Where(b => Trail.Engine.Text.CaseFold.Fold(b.Reference) == key)];
    }

    /// <summary>What the bookings stand at, currency by currency, a cancellation left out and a refund counted as zero.</summary>
    public static IReadOnlyList<(string Currency, decimal Amount)> ChipAmounts(IEnumerable<TravelBooking> bookings, string tripCurrency)
    {
        var totals = new System.Collections.Generic.OrderedDictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var booking in bookings)
        {
            if (booking.Status == BookingStatus.Cancelled)
            {
                continue;
            }

            // Bookings without an amount add nothing, and a currency reached only through them
            // never appears.
            if (booking.Amount is not { } amount)
            {
                continue;
            }

            // A refund still creates its currency's entry at zero, so the chip shows the currency
            // even with nothing owed.
            var value = booking.Status == BookingStatus.Refunded ? 0 : amount;
            var currency = booking.Currency ?? tripCurrency;
            // Rounding at each step keeps the running sum in cents. Insertion order follows the
            // first booking seen in each currency.
            totals[currency] = Trail.Engine.Ledger.Balances.RoundCents(totals.GetValueOrDefault(currency) + value);
        }

        return [.. totals.Select(p => (p.Key, p.Value))];
    }

    /// <summary>The bookings set against the trip: its title, compared folded.</summary>
    public static IReadOnlyList<TravelBooking> ForTripFolded(IEnumerable<TravelBooking> bookings, Trip trip)
    {
        var title = Trail.Engine.Text.CaseFold.Fold(trip.Title);
        // Unlike the lookups above, an empty title is not guarded, so a blank trip title matches
        // bookings whose trip title folds to empty.
        return [.. bookings.Where(b => Trail.Engine.Text.CaseFold.Fold(b.TripTitle) == title)];
    }
}
