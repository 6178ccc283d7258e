
namespace Trail.Engine.Travel.Costs;

/// <summary>The words a <see cref="EstimateLabel"/> renders with — language, so the engine does not pick them (the caller supplies them).</summary>
public sealed record EstimateLabelWords(string Joiner, string LegFallback, string NightFallback, string StopFallback);

/// <summary>A trip line's estimate label — its parts; the line renders it in one language.
/// A transport leg's route is its places' titles; a <tt>Nights</tt> line is a stay — the place's title (or <see cref="EstimateLabelWords.NightFallback"/>); a stop or excursion item is titles
/// joined with " · "; and the <paramref name="VariantName"/> rides along.</summary>
public sealed record EstimateLabel(TripList Kind,
                                   IReadOnlyList<string> Route,
                                   string? Reference,
                                   string? PlaceTitle,
                                   string? ExcursionTitle,
                                   string? VariantName)
{
    /// <summary>The rendered label, with its words supplied.</summary>
    public string Text(EstimateLabelWords words)
    {
        // Transport picks by route length: two places give "A joiner B", one gives that place
        // alone, and zero or three or more fall back to Reference, then to LegFallback. So a route
        // of three or more places never shows its places. Nights and Transport are the only named
        // kinds; every other kind takes the stop branch.
        var primary = Kind switch
                      {
                          TripList.Nights    => PlaceTitle ?? words.NightFallback,
                          TripList.Transport => Route.Count switch
                                                {
                                                    2 => $"{Route[0]} {words.Joiner} {Route[1]}",
                                                    1 => Route[0],
                                                    _ => Reference ?? words.LegFallback
                                                },
                          _                  => new[] { PlaceTitle, ExcursionTitle }.Where(p => !string.IsNullOrEmpty(p)).ToList() is { Count: > 0 } titles
                                                    ? string.Join(" · ", titles)
                                                    : words.StopFallback
                      };
        // The variant is appended after " · " only when it is non-empty, so a null or empty
        // VariantName leaves the primary text unchanged. For example, "Lyon · Annecy" plus variant
        // "Late train" gives "Lyon · Annecy · Late train". The " · " separator is fixed here
        // rather than taken from EstimateLabelWords.
        return string.IsNullOrEmpty(VariantName) ? primary : $"{primary} · {VariantName}";
    }
}

/// <summary>One trip item's estimate — the item, its label, its bucket, the amount and the currency the booking carries in its price,
/// what the booking and the quote carry in the <see cref="BookingReference" /> "Reference" column (empty where the supplier does not itemize — the bare default),
/// the lines in the <see cref="BookingReference" /> "People" column (one per person, with their type — the count too — when the supplier itemizes, else a single line of the plain count),
/// and the <see cref="LineCost" /> (the amount grossed up by the kind's default regime) from which the one rolled number — and its split — is read.</summary>
public sealed record ItemEstimate(TripItemRef Source,
                                  EstimateLabel Label,
                                  BookingCategory Category,
                                  decimal Amount,
                                  string Currency,
                                  string? Reference,
                                  IReadOnlyList<string> Persons,
                                  LineCost Cost,
                                  bool Optional);

/// <summary>A trip item and its real-bookings row — the view's rows</summary>
public sealed record EstimateLine(ItemEstimate Estimate, TravelBooking Booking);

/// <summary>A planned line — the planned sheet's lines and the budget tab's planned side: a category and an amount.</summary>
public sealed record PlannedLine(string Category, decimal Amount);
