using System.Collections.ObjectModel;
using System.Globalization;
using Trail.Engine.Text;

namespace Trail.Engine.Travel;

/// <summary>One line of a itinerary on the day it falls on — the unit the bookings calendar schedules.</summary>
/// <param name="Start">When the item begins on that day, "HH:mm"; "" when the plan carries no clock.</param>
/// <param name="End">When it ends, "HH:mm"; "" when it has no end; "" together with <paramref name="Start"/> = a whole day.</param>
/// <param name="Continues">True when this is a long item — a stay — carried onto a day after the one it began on.</param>
public sealed record PlannedTripItem(
    Trip Trip, string Day, ItineraryLine Line, string Start, string End, bool Continues)
{
    /// <summary>A long item — a stay — is read as night lines; the bookings calendar draws them as such.</summary>
    public bool IsStay => Line.Kind == ItineraryLineKind.Night;
}

/// <summary>The trips arranged by the days they are on -- what the trips page's bookings calendar draws for a month: each
/// trip's optional lines dropped, the cancelled ones left out, a day per booked day.</summary>
public static class TripCalendar
{
    /// <summary>The trips, arranged by the days they're on between <c>from</c> and <c>to</c>: each trip's optional lines
    /// dropped, the cancelled ones and those without a departure date left out.</summary>
    public static IReadOnlyList<PlannedTripDay> Days(IEnumerable<Trip> trips, string from, string to, string today)
    {
        // Each entry is one trip on one day, with that day's non-optional lines; a day with no
        // lines still gets an entry, so every day between departure and end shows.
        var plannedDays = new List<PlannedTripDay>();
        foreach (Trip trip in trips)
        {
            // A status worked out elsewhere wins; only without one is it derived from the travel
            // status and the dates as of today.
            string status = trip.EffectiveStatus ?? TravelStatuses.Effective(trip.TravelStatus, trip.Departure, trip.Return, today);
            if (status == "Cancelled" || Itinerary.DatePart(trip.Departure) is not string start)
                continue; // cancelled, or no departure date: not on the calendar

            // The itinerary's days, read from the same entries the trip page shows.
            IReadOnlyList<ItineraryDay> days = Itinerary.Build(trip);
            var booked = days.Select(d => Itinerary.DatePart(d.Date)).OfType<string>().ToList();
            // With no return date the trip ends on its latest itinerary day after the departure,
            // or on the departure itself when no later day exists.
            string end = Itinerary.DatePart(trip.Return) ?? booked.Where(d => string.CompareOrdinal(d, start) > 0).DefaultIfEmpty(start).Max(StringComparer.Ordinal)!;
            // A return earlier than the departure would otherwise make the day loop run zero times
            // and drop the trip.
            if (string.CompareOrdinal(end, start) < 0) // a return before the departure
                end = start;
            // Only the days the trip spans within from..to.
            string lo = Later(start, from), hi = Earlier(end, to);
            // Dates are compared as "yyyy-MM-dd" text, where ordinal order is date order; when the
            // trip lies outside from..to, lo is past hi and nothing is added.
            for (DateOnly day = Parse(lo); string.CompareOrdinal(Iso(day), hi) <= 0; day = day.AddDays(1))
            {
                string point = Iso(day);
                List<ItineraryLine> lines = days
                    .Where(d => Itinerary.DatePart(d.Date) == point)
                    .SelectMany(d => d.Lines)
                    .Where(l => !l.Optional)
                    .ToList();
                plannedDays.Add(new(trip, point, lines));
            }
        }
        // Sorted by day, then departure, then path, so trips on the same day keep a stable order
        // from one call to the next.
        return new ReadOnlyCollection<PlannedTripDay>(plannedDays
            .OrderBy(d => d.Day, StringComparer.Ordinal)
            .ThenBy(d => d.Trip.Departure ?? "", StringComparer.Ordinal)
            .ThenBy(d => d.Trip.Path, StringComparer.Ordinal)
            .ToList());
    }

    /// <summary>The same trips as <see cref="Days"/>, but line by line: a stay on every day it covers, every other line on
    /// the day it falls on, each tagged with the times it reads -- what the trips page's calendar sorts by time before
    /// printing.</summary>
    public static IReadOnlyList<PlannedTripItem> Items(IEnumerable<Trip> trips, string from, string to, string today)
    {
        var dated = new List<PlannedTripItem>();
        foreach (Trip trip in trips)
        {
            string status = trip.EffectiveStatus ?? TravelStatuses.Effective(trip.TravelStatus, trip.Departure, trip.Return, today);
            if (status == "Cancelled" || Itinerary.DatePart(trip.Departure) is null)
                continue; // cancelled, or no departure date: not on the calendar

            // Itinerary days whose date can't be read are skipped, and so are optional lines and
            // lines with empty text.
            foreach (ItineraryDay itineraryDay in Itinerary.Build(trip))
            {
                if (Itinerary.DatePart(itineraryDay.Date) is not string day)
                    continue;
                foreach (ItineraryLine line in itineraryDay.Lines.Where(l => !l.Optional && l.Text.Length > 0))
                {
                    if (line.Kind == ItineraryLineKind.Night)
                    {
                        // A stay runs up to the night before the day it ends, clipped to the range being viewed.
                        string? until = line.UntilDate ?? (line.UntilDay is int d ? RelativeDays.DateOfDay(trip.Departure, d) : null);
                        // The stay's last night is the day before its end, so a stay from
                        // 2024-05-03 until 2024-05-06 covers the 3rd, 4th and 5th; an end that is
                        // missing or not after the start gives that day only.
                        string last = until is not null && string.CompareOrdinal(until, day) > 0
                            ? Iso(Parse(until).AddDays(-1)) : day;
                        // Only nights inside from..to are listed; every night after the first is
                        // marked as continuing, and all of them carry no clock times.
                        for (DateOnly page = Parse(Later(day, from)); string.CompareOrdinal(Iso(page), Earlier(last, to)) <= 0; page = page.AddDays(1))
                            dated.Add(new(trip, Iso(page), line, "", "", Iso(page) != day));
                    }
                    else if (string.CompareOrdinal(day, from) >= 0 && string.CompareOrdinal(day, to) <= 0)
                    {
                        var (start, end) = Clocks(line.Time);
                        dated.Add(new(trip, day, line, start, end, false));
                    }
                }
            }
        }
        // Within a day, items with no start ("") sort ahead of timed ones, so whole-day items and
        // stays come first.
        return new ReadOnlyCollection<PlannedTripItem>(dated
            .OrderBy(i => i.Day, StringComparer.Ordinal).ThenBy(i => i.Start, StringComparer.Ordinal)
            .ThenBy(i => i.Trip.Departure ?? "", StringComparer.Ordinal).ThenBy(i => i.Trip.Path, StringComparer.Ordinal)
            .ToList());
    }

    /// <summary>The clock times a line's time text reads, "HH:mm" (start, end): a range gives both ends; a text with a " +"
    /// part, or an end earlier than the start, gives the start only. An unreadable start gives nothing, which reads as the
    /// whole day.</summary>
    public static (string Start, string End) Clocks(string? time)
    {
        if (string.IsNullOrWhiteSpace(time))
            return ("", "");
        // With a " +" part the span has no end: "09:00–11:00 +1" gives ("09:00", "").
        bool until = time.Contains(" +", StringComparison.Ordinal); // with a " +" part the span carries no end
        // The span is split on an en dash only, so a plain hyphen leaves the whole text as the
        // start.
        string[] points = time.Split(" +")[0].Split('–'); // the span part's clock times, in order
        string start = RelativeDays.ClockTime(points[0].Trim()) ?? "";
        string end = points.Length > 1 && !until ? RelativeDays.ClockTime(points[1].Trim()) ?? "" : "";
        // An empty end is never earlier than a start, so this only drops an end that reads before
        // the start.
        if (string.CompareOrdinal(end, start) < 0) // an end before the start is not a span
            end = "";
        // Without a readable start, any end is dropped too and the line counts as a whole day.
        return start.Length > 0 ? (start, end) : ("", "");
    }

    private static string Later(string a, string b) => string.CompareOrdinal(a, b) < 0 ? b : a;

    private static string Earlier(string a, string b) => string.CompareOrdinal(a, b) > 0 ? b : a;

    private static DateOnly Parse(string iso) => DateOnly.ParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string Iso(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
