using System.Collections.Generic;

namespace Trail.Engine.Travel.Costs;

/// <summary>
/// Total values for one booking category across all (optionally currency-filtered) bookings.
/// </summary>
public sealed record CategoryTotal
(
    BookingCategory Category,
    decimal?        Planned,
    decimal?        Committed,
    decimal?        Paid,
    decimal?        Variance
);

/// <summary>
/// Totals for a single currency. Always includes raw sums. When a rate is known, also includes
/// the committed amount converted to the trip's default currency.
/// </summary>
public sealed record CurrencyTotal
(
    string   Currency,
    decimal  Committed,
    decimal  Paid,
    decimal? ConvertedCommitted,
    decimal? Rate
);

/// <summary>
/// Trip-level cost summary. <see cref="CommittedConverted"/> / <see cref="PaidConverted"/> /
/// <see cref="PlannedTotal"/> are values summed after converting each item's amount into the
/// trip's default currency using its stated exchange rate. They are <c>null</c> when no
/// amountable bookings are convertible (e.g. all in a foreign currency with no rate).
/// </summary>
public sealed record TripCostTotals
(
    string                                    Currency,
    IReadOnlyList<CategoryTotal>              ByCategory,
    IReadOnlyList<CurrencyTotal>              ByCurrency,
    decimal?                                  CommittedConverted,
    decimal?                                  PaidConverted,
    decimal?                                  PlannedTotal,
    IReadOnlyList<string>                     UnconvertedCurrencies,
    IReadOnlyDictionary<BookingStatus, int>   StatusCounts
);
