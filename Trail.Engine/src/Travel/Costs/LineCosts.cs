using Trail.Engine.Ledger;
using Trail.Engine.Travel.Sheets;

namespace Trail.Engine.Travel.Costs;

/// <summary>
/// The figure a line carries (<see cref="LineVariants.Figure"/>): its cost, currency and unit, the
/// variant it came from, and whether that variant only stands in because none is chosen.
/// </summary>
public sealed record LineFigure(decimal? Cost, string? Currency, CostUnit CostUnit, TripVariant? Variant, bool Assumed);

/// <summary>What a line's cost is worked out from: the rate, its unit, who it is for, and the stay it spans.</summary>
public sealed record LineCostInput
{
    public decimal Cost { get; init; }
    public CostUnit Unit { get; init; }
    public IReadOnlyList<string> Persons { get; init; } = [];
    public IReadOnlyList<string> Participants { get; init; } = [];
    public string? CheckIn { get; init; }
    public string? CheckOut { get; init; }
    public int? CheckInDay { get; init; }
    public int? CheckOutDay { get; init; }
}

/// <summary>
/// A line's cost grossed up by its unit: the rate, how many units it was taken for, and the amount
/// (null when the units cannot be counted, such as nights of a stay without its dates).
/// </summary>
public sealed record LineCost(decimal Rate, CostUnit Unit, int? Units, decimal? Amount);

/// <summary>How a line's rate becomes its amount: once, per night of the stay, per day, or per person.</summary>
public static class LineCosts
{
    public static LineCost Of(LineCostInput input)
    {
        var nights = NightsBetweenDays(input.CheckInDay, input.CheckOutDay) ?? NightsBetween(input.CheckIn, input.CheckOut);
        var persons = input.Persons.Count > 0 ? input.Persons.Count : input.Participants.Count;
        int? units = input.Unit switch
        {
            CostUnit.Night => nights,
            // A day rate counts each day of a stay, check-out day included; any other line is one day.
            CostUnit.Day => nights is { } n ? n + 1 : 1,
            CostUnit.PerPerson => persons > 0 ? persons : null,
            _ => 1,
        };
        return new LineCost(input.Cost, input.Unit, units, units is { } count ? Balances.RoundCents(input.Cost * count) : null);
    }

    /// <summary>The nights between two numbered days of the trip; null unless the check-out comes after the check-in.</summary>
    public static int? NightsBetweenDays(int? checkInDay, int? checkOutDay) =>
        checkInDay is { } from && checkOutDay is { } to && to > from ? to - from : null;

    /// <summary>The nights between two dates (the date part of each value); null unless both are dates and the check-out comes later.</summary>
    public static int? NightsBetween(string? checkIn, string? checkOut)
    {
        if (IsoDays.ParseTitle(RelativeDays.DatePrefix(checkIn ?? "")) is not { } from
            || IsoDays.ParseTitle(RelativeDays.DatePrefix(checkOut ?? "")) is not { } to) return null;
        var nights = IsoDays.DaysBetween(from, to);
        return nights > 0 ? nights : null;
    }
}

/// <summary>
/// The expense estimates a trip's plan holds: one per stop, night and leg that carries a figure,
/// with its label, its category, its amount grossed up by its unit, and whether it is optional.
/// </summary>
public static class Estimates
{
    /// <summary>Every estimate of the trip, stops first, then nights, then transport, each in plan order.</summary>
    public static IReadOnlyList<ItemEstimate> ForTrip(Trip trip)
    {
        var estimates = new List<ItemEstimate>();
        for (var i = 0; i < trip.Stops.Count; i++)
        {
            var stop = trip.Stops[i];
            Add(stop, new TripItemRef(TripList.Stops, i), BookingCategory.Ticket, [], null, stop.PlaceTitle, stop.ExcursionTitle, null);
        }
        for (var i = 0; i < trip.Nights.Count; i++)
        {
            var night = trip.Nights[i];
            Add(night, new TripItemRef(TripList.Nights, i), BookingCategory.Accommodation, [], null, night.AccommodationTitle, null, night);
        }
        for (var i = 0; i < trip.Transport.Count; i++)
        {
            var leg = trip.Transport[i];
            var route = new[] { leg.Origin, leg.Destination }.Where(p => !string.IsNullOrEmpty(p)).Select(p => p!).ToList();
            Add(leg, new TripItemRef(TripList.Transport, i),
                TravelModes.IsFlight(leg.Mode) ? BookingCategory.Flight : BookingCategory.Transit,
                route, leg.Reference, null, null, null);
        }
        return estimates;

        void Add(ITripCostLine line, TripItemRef source, BookingCategory category, IReadOnlyList<string> route,
            string? reference, string? placeTitle, string? excursionTitle, TripNight? stay)
        {
            var figure = LineVariants.Figure(line);
            // A line with no figure has nothing to estimate.
            if (figure.Cost is not { } rate) return;
            var persons = line.Persons.Count > 0 ? line.Persons : trip.PersonTitles;
            var cost = LineCosts.Of(new LineCostInput
            {
                Cost = rate,
                Unit = figure.CostUnit,
                Persons = line.Persons,
                Participants = trip.PersonTitles,
                CheckIn = stay?.CheckIn,
                CheckOut = stay?.CheckOut,
                CheckInDay = stay?.CheckInDay,
                CheckOutDay = stay?.CheckOutDay,
            });
            estimates.Add(new ItemEstimate(
                source,
                new EstimateLabel(source.List, route, reference, placeTitle, excursionTitle, figure.Variant?.Name),
                category,
                cost.Amount ?? rate,
                figure.Currency ?? trip.Currency,
                reference,
                persons,
                cost,
                !LineVariants.CountsInPlan(line)));
        }
    }

    /// <summary>The estimates that count in the plan.</summary>
    public static IReadOnlyList<ItemEstimate> Planned(IEnumerable<ItemEstimate> estimates) => [.. estimates.Where(e => !e.Optional)];

    /// <summary>The optional estimates: offered, not (yet) taken.</summary>
    public static IReadOnlyList<ItemEstimate> Optional(IEnumerable<ItemEstimate> estimates) => [.. estimates.Where(e => e.Optional)];

    /// <summary>
    /// What taking every optional item would add, in the trip's currency; null when no optional
    /// item is priced in it. An item without a currency is in the trip's.
    /// </summary>
    public static decimal? OptionalTotal(Trip trip, string currency)
    {
        var amounts = Optional(ForTrip(trip)).Where(e => InCurrency(e, currency)).Select(e => e.Amount).ToList();
        return amounts.Count == 0 ? null : Balances.RoundCents(amounts.Sum());
    }

    /// <summary>
    /// The plan by category: the budget's own figure where the trip budgets the category, else the
    /// sum of its planned estimates in the trip's currency. Budget categories come first, in the
    /// budget's order; estimate categories follow in the order of the category list.
    /// </summary>
    public static IReadOnlyList<PlannedLine> PlannedByCategory(IEnumerable<TripBudgetLine> budget, IEnumerable<ItemEstimate> planned, string currency)
    {
        var lines = new List<PlannedLine>();
        var budgeted = new HashSet<string>(StringComparer.Ordinal);
        foreach (var line in budget)
        {
            if (line.Amount is not { } amount || !budgeted.Add(line.Category)) continue;
            lines.Add(new PlannedLine(line.Category, amount));
        }
        var estimates = planned.Where(e => InCurrency(e, currency)).ToList();
        foreach (var category in Enum.GetValues<BookingCategory>())
        {
            var word = TravelVocabulary.Word(category);
            if (budgeted.Contains(word)) continue;
            var inCategory = estimates.Where(e => e.Category == category).ToList();
            if (inCategory.Count > 0) lines.Add(new PlannedLine(word, Balances.RoundCents(inCategory.Sum(e => e.Amount))));
        }
        return lines;
    }

    /// <summary>The total of the planned categories; null when nothing is planned.</summary>
    public static decimal? PlannedTotal(IReadOnlyList<PlannedLine> lines) =>
        lines.Count == 0 ? null : Balances.RoundCents(lines.Sum(l => l.Amount));

    /// <summary>
    /// The planned estimates no real booking stands for yet, each as the booking row the overview
    /// counts: found by the booking's place title or reference, compared folded.
    /// </summary>
    public static IReadOnlyList<EstimateLine> Lines(Trip trip, IReadOnlyList<TravelBooking> bookings) =>
    [
        .. Planned(ForTrip(trip))
            .Where(e => BookingMatch.ForPlace(bookings, e.Label.PlaceTitle ?? e.Label.ExcursionTitle ?? "").Count == 0
                && BookingMatch.ForReference(bookings, e.Reference ?? "").Count == 0)
            .Select(e => new EstimateLine(e, new TravelBooking
            {
                Title = e.Label.PlaceTitle ?? e.Label.ExcursionTitle ?? e.Reference ?? string.Join(" - ", e.Label.Route),
                TripTitle = trip.Title,
                Category = e.Category,
                Status = BookingStatus.Tentative,
                PlaceTitle = e.Label.PlaceTitle,
                Amount = e.Amount,
                Currency = e.Currency,
                Reference = e.Reference,
                ForTitles = e.Persons,
            })),
    ];

    private static bool InCurrency(ItemEstimate estimate, string currency) =>
        estimate.Currency is null || Text.CaseFold.Fold(estimate.Currency) == Text.CaseFold.Fold(currency);
}
