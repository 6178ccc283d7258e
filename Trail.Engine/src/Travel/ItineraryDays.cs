namespace Trail.Engine.Travel;

/// <summary>One rendered day of an itinerary — maximal run of consecutive stops whose
/// endpoints all resolve to the same date — plus its resolved <c>TRIP.md</c> annotation
/// (shared by the renderer, the web `/itinerary`, and this method).</summary>
public sealed record ItineraryDayGroup(string? Date, int? Number, string? Title, string? Note,
    IReadOnlyList<int> Stops);

/// <summary>Itinerary day grouping, extracted from the renderer so the web
/// `/itinerary`, the renderer, and the iCal exporter all consume the SAME grouping
/// and attach each `TRIP.md` note once.</summary>
public static class ItineraryDays
{
    /// <summary>Group consecutive stops into days: a zero-span stop joins the day of its
    /// neighbors (the departure day seeds the continuation); a dateless outline keeps the
    /// old contiguous-absolute-Day behavior and renders without a date.</summary>
    public static IReadOnlyList<ItineraryDayGroup> Group(IReadOnlyList<TripStop> stops, string? departure = null)
    {
        var groups = new List<(string? Date, int? Number, List<int> Stops)>();
        string? currentKey = null;
        for (var i = 0; i < stops.Count; i++)
        {
            var stop = stops[i];
            var start = new RelativeEndpoint(stop.Day, stop.From);
            var key = RelativeDays.DayKey(start, departure);
            // A new day starts only when the stop has a day key that differs from the current one;
            // a stop with no key joins the previous day instead of opening one.
            if (key is not null && (groups.Count == 0 || currentKey != key))
            {
                var date = RelativeDays.EndpointDate(start, departure);
                // When the stop carries no Day, the number is derived from the departure and the
                // endpoint's date.
                groups.Add((date, stop.Day ?? RelativeDays.DayOfDate(departure, date), new List<int> { i }));
                currentKey = key;
            }
            else
            {
                // A keyless first stop has no day to join, so it seeds a group with no date and no
                // number.
                if (groups.Count == 0)
                    groups.Add((null, null, new List<int>()));
                groups[^1].Stops.Add(i);
            }
        }
        return [.. groups.Select(g => new ItineraryDayGroup(g.Date, g.Number, null, null, g.Stops))];
    }

    /// <summary>The event list's resolved days: <see cref="Group"/>'s
    /// stop-carrying days, each with its resolved <c>TRIP.md</c> annotation attached,
    /// PLUS one stop-less, annotation-only group per numbered day in <paramref name="days"/>
    /// not covered by a stop day — a "transit day" whose content is only its note. Transit
    /// gaps are derived, not flagged: with <paramref name="legs"/> they're the uncovered
    /// days an overnight leg already spans (<see cref="LegDays.DayNumbers"/>). Groups added
    /// here are placed by Day number. Behavior for dateless outlines is unchanged
    /// (<see cref="Group"/>'s dateless branch already yields a Day-less group).</summary>
    public static IReadOnlyList<ItineraryDayGroup> Days(IReadOnlyList<TripStop> stops,
        string? departure = null, IReadOnlyList<TripDay>? days = null, IReadOnlyList<LegSpan>? legs = null)
    {
        days ??= [];
        // A later entry for the same day number overwrites an earlier one, so the last annotation
        // for a day wins.
        var annotation = new Dictionary<int, TripDay>();
        foreach (var day in days)
            annotation[day.Day] = day;
        var groups = Group(stops, departure).Select(g =>
            g.Number is int n && annotation.TryGetValue(n, out var ann)
                ? g with { Title = ann.Title, Note = ann.Note }
                : g).ToList();
        // Stop days without a number add null here; that never blocks a transit day, because
        // transit numbers are always integers.
        var covered = new HashSet<int?>(groups.Select(g => g.Number));
        // Ordering by day number keeps inserts in order, so a run of uncovered days lands in
        // ascending order.
        foreach (var day in days.OrderBy(d => d.Day))
            AddTransitDay(day.Day, day.Title, day.Note);
        // Transit gaps are DERIVED from the dated legs' own spans via LegDays —
        // there's nothing to author, and no `kind: "transit"` escape hatch, same as the
        // web `/itinerary`. `??`: the dateless IR path has no legs.
        foreach (var number in LegDays.DayNumbers(legs ?? [], departure))
            AddTransitDay(number, null, null);
        return groups;

        void AddTransitDay(int number, string? title, string? note)
        {
            if (covered.Contains(number)) return;
            // The new day goes before the first numbered group with a higher number, or at the
            // end; groups without a number are never used as the insertion point.
            var at = groups.FindIndex(g => g.Number is int n && n > number);
            var group = new ItineraryDayGroup(RelativeDays.DateOfDay(departure, number), number,
                title, note, []);
            if (at == -1) groups.Add(group); else groups.Insert(at, group);
            // Marking the number covered stops a duplicate when both the annotations and the legs
            // name the same day.
            covered.Add(number);
        }
    }
}
