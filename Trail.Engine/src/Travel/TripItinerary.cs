namespace Trail.Engine.Travel;

/// The journey laid out day by day. Built once from a <see cref="Trip"/>: Days holds each day's stops with the day's
/// transport bracketed in among them, Transport lists every leg on its own and Nights every night.
public sealed record TripItinerary(
    IReadOnlyList<TripItineraryDay> Days,
    IReadOnlyList<ItineraryEntry> Transport,
    IReadOnlyList<ItineraryEntry> Nights)
{
    /// Builds the itinerary of a loaded trip: for each day the legs arriving on it, then the legs departing on it,
    /// then its stops; followed by the full list of legs and the list of nights with the days each stay spans.
    public static TripItinerary Build(Trip trip)
    {
        string? departure = trip.Departure;
        // Spans are worked out once, in transport order, so spans[i] always matches
        // trip.Transport[i]. The day lookups and the clocks below index both lists with the same
        // i.
        var spans = trip.Transport.Select(LegSpan.Of).ToList();
        var days = ItineraryDays.Days(trip.Stops, departure, trip.Days, spans).Select(group =>
        {
            var day = new ItineraryDayId(group.Date, group.Number);
            var entries = new List<ItineraryEntry>();
            // Arrivals go first, then departures, then stops. A leg that arrives and departs on
            // the same day therefore shows its arrival above its departure.
            foreach (int i in LegDays.ArrivingOn(spans, day, departure))
            {
                TripLeg leg = trip.Transport[i];
                // An arrival shows only the end time of the leg, and no clock when that time is
                // absent.
                entries.Add(LegEntry(ItineraryEntryKind.LegArrival, leg, i) with
                {
                    Clock = RelativeDays.ClockTime(leg.To) is { } time ? new ClockSpan(null, time, null) : null,
                });
            }

            foreach (int i in LegDays.DepartingOn(spans, day, departure))
                entries.Add(LegEntry(ItineraryEntryKind.LegDeparture, trip.Transport[i], i) with { Clock = JourneyText.LegClock(spans[i], departure) });

            // Stops keep the order the day group gives them, and each stop keeps its index into
            // trip.Stops as its source.
            entries.AddRange(group.Stops.Select(i => StopEntry(trip.Stops[i], i, departure)));
            return new TripItineraryDay(group.Number, group.Date, group.Title, group.Note, entries);
        }).ToList();
        // This list holds every leg, including those that fall on no day, each with its full clock
        // and when.
        var transport = trip.Transport.Select((leg, i) => LegEntry(ItineraryEntryKind.Leg, leg, i) with
        {
            Clock = JourneyText.LegClock(spans[i], departure),
            When = JourneyText.When(spans[i], departure),
        }).ToList();
        // A night's stay is built from its check-in and check-out day and time; it stays null when
        // neither resolves.
        var nights = trip.Nights.Select((night, i) => new ItineraryEntry
        {
            Kind = ItineraryEntryKind.Night,
            Source = new(TripList.Nights, i),
            Night = night,
            Stay = StaySpanOf(
                new RelativeEndpoint(night.CheckInDay, night.CheckIn),
                new RelativeEndpoint(night.CheckOutDay, night.CheckOut),
                departure),
        }).ToList();
        return new TripItinerary(days, transport, nights);
    }

    /// An entry for one leg of the transport list, with its route, the places on the way and its service.
    private static ItineraryEntry LegEntry(ItineraryEntryKind kind, TripLeg leg, int index) => new()
    {
        Kind = kind,
        Source = new(TripList.Transport, index),
        Leg = leg,
        Route = JourneyText.LegRoute(leg),
        Via = JourneyText.Via(leg),
        Service = JourneyText.Service(leg),
    };

    /// An entry for one stop with its clock, plus the date its end falls on when a stop without a fixed day spans
    /// more than one date.
    private static ItineraryEntry StopEntry(TripStop stop, int index, string? departure) => new()
    {
        Kind = ItineraryEntryKind.Stop,
        Source = new(TripList.Stops, index),
        Stop = stop,
        Clock = JourneyText.StopClock(stop, departure),
        EndsOn = stop.Day is null && !string.IsNullOrEmpty(stop.To) && RelativeDays.SpannedDates(stop.From, stop.To).Count > 1
            ? RelativeDays.DatePrefix(stop.To)
            : null,
    };

    /// The days a stay spans from its two endpoints — the distinct dates either side resolves to, otherwise the
    /// distinct day indices — and no span when neither side gives one.
    public static StaySpan? StaySpanOf(RelativeEndpoint from, RelativeEndpoint to, string? departure)
    {
        // Either endpoint may fail to resolve to a date; the nulls are dropped and equal dates
        // merged, so a check-in and check-out on the same date give a one-date span.
        var dates = new[] { RelativeDays.EndpointDate(from, departure), RelativeDays.EndpointDate(to, departure) }
            .Where(d => d is not null).Select(d => d!).Distinct(StringComparer.Ordinal).ToList();
        // Dates win over day indices. A stay with any resolvable date never reports day indices,
        // even when the other side only has a day number.
        if (dates.Count > 0) return new(dates, System.Array.Empty<int>());
        // Reached only when neither side gives a date. Day indices 2 and 3 give [2, 3]; 2 and 2
        // give [2].
        var days = new[] { from.Day, to.Day }.Where(d => d.HasValue).Select(d => d!.Value).Distinct().ToList();
        return days.Count > 0 ? new(System.Array.Empty<string>(), days) : null;
    }
}

/// One card of the day list: a day (number, date key, title, head note) with its entries.
public sealed record TripItineraryDay(int? Number, string? Date, string? Title, string? Note,
    IReadOnlyList<ItineraryEntry> Entries)
{
    /// The key that identifies the day.
    public ItineraryDayId Id => new(Date, Number);
}

/// One journey event. The kind says what it is and Source points back at the item in the trip's lists.
public sealed record ItineraryEntry
{
    /// Which kind of event the entry is. A leg listed under a day is its arrival or its departure there.
    public required ItineraryEntryKind Kind { get; init; }

    /// <summary>
    /// The index here is the item's position in its own trip list, so it is only valid against the
    /// trip this was built from.
    /// </summary>
    public required TripItemRef Source { get; init; }

    /// The clock the entry shows, if any.
    public ClockSpan? Clock { get; init; }

    /// Exactly one of Stop, Leg and Night is the entry's own data, the other slots stay null.
    public TripStop? Stop { get; init; }
    public TripLeg? Leg { get; init; }
    public TripNight? Night { get; init; }

    /// The leg's route.
    public IReadOnlyList<string> Route { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// Only set on leg entries; for stops and nights these stay empty or null.
    /// </summary>
    public IReadOnlyList<string> Via { get; init; } = System.Array.Empty<string>();
    public LegService? Service { get; init; }
    public LegWhen? When { get; init; }

    /// The date a stop without a fixed day ends on when it spans more than one date; null otherwise.
    public string? EndsOn { get; init; }

    /// The days a night's stay spans, dates or day indices; null when neither endpoint gives one.
    public StaySpan? Stay { get; init; }

    /// The cost line behind the entry: its stop, leg or night.
    public ITripCostLine? Line => Stop ?? (ITripCostLine?)Leg ?? Night;

    /// True when the entry's cost line is optional and not chosen.
    public bool Untaken => Line is { } line && line.Optional && !line.Chosen;
}
