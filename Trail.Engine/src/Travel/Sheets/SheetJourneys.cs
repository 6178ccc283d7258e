using Trail.Engine.Ledger;
using Trail.Engine.Text;

namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// The wording a sheet gives a leg or a stop — its times, its dates, its
/// route and what it runs through.
/// </summary>
public static class SheetJourneys
{
    /// <summary>
    /// A clock span as the sheet prints it: both ends with the day shift,
    /// or the one end that stands; nothing when there is no span.
    /// </summary>
    public static string? Clock(ClockSpan? clock, SheetWords words)
    {
        if (clock is null)
        {
            return null;
        }
        // The day shift is written as " +N" after the span, so a span ending two days later reads
        // "22:10 - 06:05 +2"; a zero shift still prints " +0".
        var nextDays = clock.NextDays is { } days ? $" +{days}" : "";
        if (clock.From is not null && clock.To is not null)
        {
            // Both ends present: the translated from/until phrases are skipped and the raw times
            // are joined directly.
            return clock.From + " - " + clock.To + nextDays;
        }
        if (clock.From is not null)
        {
            return words.T("itinerary.fromTime", ("time", clock.From));
        }
        // Only the end stands, or neither does; with neither, the until phrase is still produced
        // around an empty time rather than returning nothing.
        return words.T("itinerary.untilTime", ("time", clock.To ?? ""));
    }

    /// <summary>The printed clock span of a leg.</summary>
    public static string? LegClock(TripLeg leg, string? departure, SheetWords words) =>
        Clock(JourneyText.LegClock(leg, departure), words);

    /// <summary>The printed clock span of a stop.</summary>
    public static string? StopClock(TripStop stop, string? departure, SheetWords words) =>
        Clock(JourneyText.StopClock(stop, departure), words);

    /// <summary>
    /// One end of a leg's dates: its date when it has one, otherwise its
    /// day number; nothing when it has neither.
    /// </summary>
    private static string? Endpoint(EndpointLabel? point, SheetWords words)
    {
        if (point is null)
        {
            return null;
        }
        // A real date wins over a day number, so a leg with both prints the date.
        if (point.Date is { } date)
        {
            return words.Date(date);
        }
        return point.Day is { } day ? words.T("itinerary.dayNumber", ("number", day)) : null;
    }

    /// <summary>
    /// When a leg runs: its start, or both ends with the count of nights
    /// when the leg spans more than one day.
    /// </summary>
    public static string? LegWhen(TripLeg leg, string? departure, SheetWords words)
    {
        var when = JourneyText.When(leg, departure);
        if (when is null)
        {
            return null;
        }
        var start = Endpoint(when.Start, words);
        // A leg that does not state a span prints only its start, even when an end is known.
        if (!when.StatesSpan)
        {
            return start;
        }
        var end = Endpoint(when.End, words);
        // When only one end can be worded it stands alone, without the arrow.
        var span = start is not null && end is not null ? start + " → " + end : start ?? end;
        if (span is null)
        {
            return null;
        }
        // Nights is read with .Value, so a leg that states a span is expected to carry a night
        // count.
        return span + " · " + words.T("itinerary.legNights", ("count", when.Nights.Value));
    }

    /// <summary>A leg's two ends joined by the given word.</summary>
    public static string? LegRoute(TripLeg leg, string joiner) =>
        Route(JourneyText.LegRoute(leg), joiner);

    /// <summary>
    /// Two ends joined by the given word, a lone end as it stands, nothing
    /// for any other count.
    /// </summary>
    internal static string? Route(IReadOnlyList<string> ends, string joiner) => ends.Count switch
    {
        2 => $"{ends[0]} {joiner} {ends[1]}",
        1 => ends[0],
        _ => null,
    };

    /// <summary>The service a leg runs as, if any.</summary>
    public static string? LegService(TripLeg leg) => JourneyText.Service(leg)?.Text;

    /// <summary>The places a leg runs through; nothing when there are none.</summary>
    public static string? LegVia(TripLeg leg, SheetWords words)
    {
        var places = JourneyText.Via(leg);
        // Places are listed in the order given, comma-separated, inside a single translated via
        // phrase.
        return places.Count != 0 ? words.T("itinerary.via", ("places", string.Join(", ", places))) : null;
    }

    /// <summary>
    /// A leg's route, its carrier when it has no route, or the unnamed
    /// leg's word.
    /// </summary>
    public static string LegRouteText(TripLeg leg, SheetWords words) =>
        LegRoute(leg, words.T("itinerary.legJoiner")) ?? leg.Carrier ?? words.T("itinerary.unnamedLeg");

    /// <summary>A leg's route followed by its clock span, when it has one.</summary>
    public static string LegDayText(TripLeg leg, string? departure, SheetWords words)
    {
        var clock = LegClock(leg, departure, words);
        // A leg with no route and no carrier still gets the unnamed leg's word, so this never
        // returns nothing.
        var route = LegRouteText(leg, words);
        return clock is null ? route : route + " · " + clock;
    }

    /// <summary>A leg's route followed by its arrival time, when it has one.</summary>
    public static string LegArrivalText(TripLeg leg, SheetWords words)
    {
        // Only the arrival end's clock time is shown; its date and any day shift are left out.
        var arrival = RelativeDays.ClockTime(leg.To);
        var route = LegRouteText(leg, words);
        return arrival is null ? route : route + " · " + arrival;
    }
}
