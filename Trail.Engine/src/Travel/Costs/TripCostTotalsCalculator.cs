using System.Collections.Generic;

namespace Trail.Engine.Travel.Costs;

/// <summary>
/// Spending by status, one per currency: paid counts what was paid; committed counts the whole
/// amount; cancelled counts nothing; refunded counts as zero. The converted figures use the
/// rates stated on the trip and are absent when a currency has no rate.
/// </summary>
public static class TripCostTotalsCalculator
{
    /// <summary>The amount a booking commits to: the whole of it, unless it was cancelled or refunded.</summary>
    public static decimal? CommittedAmount(TravelBooking booking) => booking.Status switch
    {
        BookingStatus.Cancelled => null,
        BookingStatus.Refunded => 0,
        _ => booking.Amount,
    };

    /// <summary>The amount a booking has been paid: the whole of a paid booking, zero for a refunded one, nothing otherwise.</summary>
    public static decimal? PaidAmount(TravelBooking booking) => booking.Status switch
    {
        BookingStatus.Paid => booking.Amount,
        BookingStatus.Refunded => 0,
        _ => null,
    };

    /// <summary>A booking's currency, defaulting to the trip's when the booking states none.</summary>
    public static string LineCurrency(TravelBooking booking, string tripCurrency) =>
        booking.Currency ?? tripCurrency;

    /// <summary>The units of the trip's currency one unit of <paramref name="code"/> buys; the trip's own currency by definition.</summary>
    public static decimal? RateFor(string code, string currency, IReadOnlyList<StatedRate> rates)
    {
        if (code == currency)
        {
            return 1;
        }

        // Currency codes are matched case-insensitively here, though the trip's own currency above
        // matches only exactly. A stated rate of zero or less counts as no rate at all.
        var rate = rates.FirstOrDefault(r => r.Currency.ToUpperInvariant() == code.ToUpperInvariant());
        return rate is not null && rate.Rate > 0 ? rate.Rate : null;
    }

    private static decimal? SumOrNull(IEnumerable<decimal?> values)
    {
        // Absent values are dropped rather than counted as zero, so a set with nothing present
        // gives null, not 0. A refund's 0 is present and still yields a total.
        var present = values.Where(v => v.HasValue).Select(v => v!.Value).ToList();
        return present.Count == 0 ? null : Trail.Engine.Ledger.Balances.RoundCents(present.Sum());
    }

    public static IReadOnlyList<BudgetLine> Budget(Trip trip) =>
        [.. trip.Budget.Where(l => l.Amount is not null).Select(l => new BudgetLine(l.Category, l.Amount!.Value))];

    public static IReadOnlyList<StatedRate> Rates(Trip trip) =>
        [.. trip.Rates.Where(r => r.Rate is not null).Select(r => new StatedRate(r.Currency, r.Rate!.Value))];

    /// <summary>The totals of one set of bookings against a budget and the trip's rates.</summary>
    public static TripCostTotals Compute(
        IReadOnlyList<TravelBooking> bookings, IReadOnlyList<BudgetLine> budget, IReadOnlyList<StatedRate> rates, string currency)
    {
        var categories = Enum.GetValues<BookingCategory>().Select(category =>
        {
            var inCategory = bookings.Where(b => b.Category == category).ToList();
            var word = TravelVocabulary.Word(category);
            // Budget lines carry a category word, so they match by the vocabulary word for the
            // category, compared exactly.
            var budgeted = SumOrNull(budget.Where(l => l.Category == word).Select(l => (decimal?)l.Amount));
            // A booking with no amount, or whose currency has no rate, is left out of the category
            // sums rather than failing them. A category of only such bookings therefore shows no
            // committed or paid figure.
            decimal? Convert(System.Func<TravelBooking, decimal?> amount) => SumOrNull(
                inCategory.Select(b => amount(b) is { } a && RateFor(LineCurrency(b, currency), currency, rates) is { } r ? a * r : (decimal?)null));
            var committed = Convert(CommittedAmount);
            var paid = Convert(PaidAmount);
            return new CategoryTotal(category, budgeted, committed, paid,
                budgeted is not null && committed is not null ? Trail.Engine.Ledger.Balances.RoundCents(budgeted.Value - committed.Value) : null);
        }).ToList();

        // Ordinal distinct and ordering keep currency rows stable and case-sensitive, so "eur" and
        // "EUR" form separate rows even though the rate lookup treats them alike.
        var currencies = bookings.Select(b => LineCurrency(b, currency)).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal)
            .Select(code =>
            {
                var entries = bookings.Where(b => LineCurrency(b, currency) == code).ToList();
                var committed = SumOrNull(entries.Select(CommittedAmount));
                var paid = SumOrNull(entries.Select(PaidAmount));
                // A currency all of whose bookings lack amounts or are merely pending drops out
                // entirely; otherwise a missing committed or paid side reads as 0.
                return committed is null && paid is null ? null : new CurrencyTotal(
                    code,
                    committed ?? 0,
                    paid ?? 0,
                    committed is not null && RateFor(code, currency, rates) is { } rate ? Trail.Engine.Ledger.Balances.RoundCents(committed.Value * rate) : null,
                    code == currency ? null : RateFor(code, currency, rates));
            }).OfType<CurrencyTotal>().ToList();

        var converted = currencies.Where(e => e.ConvertedCommitted is not null).ToList();
        var counts = new System.Collections.Generic.OrderedDictionary<BookingStatus, int>();
        foreach (var booking in bookings)
        {
            counts[booking.Status] = counts.GetValueOrDefault(booking.Status) + 1;
        }

        return new TripCostTotals(
            currency,
            categories,
            currencies,
            SumOrNull(converted.Select(e => e.ConvertedCommitted)),
            SumOrNull(converted.Select(e => RateFor(e.Currency, currency, rates) is { } rate ? e.Paid * rate : (decimal?)null)),
            SumOrNull(budget.Select(l => (decimal?)l.Amount)),
            [.. currencies.Where(e => e.ConvertedCommitted is null).Select(e => e.Currency)],
            counts);
    }

    /// <summary>
    /// The committed total converted to the trip's own currency, with that currency, for the
    /// agenda card; absent when the trip books nothing at all.
    /// </summary>
    public static (decimal? Total, string Currency)? ForCard(
        IReadOnlyList<TravelBooking> bookings, IReadOnlyList<StatedRate> rates, string currency)
    {
        if (bookings.Count == 0)
        {
            return null;
        }

        // No budget is passed because the card shows only the converted committed total. This may
        // still be null when no booking converts.
        var totals = Compute(bookings, [], rates, currency);
        return (totals.CommittedConverted, totals.Currency);
    }
}
