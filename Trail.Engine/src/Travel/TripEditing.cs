using Trail.Engine.Text;

namespace Trail.Engine.Travel;

/// <summary>Edits to a trip: a new stop inserted in day order, days inserted or removed with the relative days after them
/// moved along, and the vehicle and cabin choices the trip form offers.</summary>
public static class TripEditing
{
    /// <summary>The day a stop sits on as a whole: its own "day", or else the day its starting point (the form's "from")
    /// reads as against the departure; null where neither gives one, so the stop is kept where the text has it.</summary>
    public static int? StopDayNumber(int? day, string from, string? departure) =>
        day ?? RelativeDays.DayOfDate(departure, RelativeDays.EndpointDate(new(default, from), departure));

    /// <summary>The index a new stop is inserted at: after the last stop whose day is not later than its own (stops with no
    /// day staying with the one before them), else before the first stop of a later day; appended when its own day can't be
    /// read or no stop places it.</summary>
    public static int StopInsertIndex(IReadOnlyList<TripStop> stops, int? day, string from, string departure)
    {
        // A stop whose day can't be read goes at the end rather than being guessed into place.
        if (StopDayNumber(day, from, departure) is not int n)
            return stops.Count;
        int after = -1, first = -1;
        for (int i = 0; i < stops.Count; i++)
        {
            int? existing = StopDayNumber(stops[i].Day, stops[i].From, departure);
            if (existing is null)
            {
                // An undated stop before any dated one is left alone; one after a stop already
                // placed moves the insert point past itself, so it stays with that stop.
                if (after != -1) // a stop with no day stays with the one before it
                    after = i;
            }
            else if (existing <= n)
                after = i;
            else
            {
                // The first stop on a later day ends the scan, so dated stops after it are never
                // checked.
                first = i;
                break;
            }
        }
        // With no stop on or before the new day, the stop goes ahead of the first later stop; when
        // there is neither, it is appended.
        return after != -1 ? after + 1 : first != -1 ? first : stops.Count;
    }

    /// <summary>The trip with a stop added at its own point in the text by <see cref="StopInsertIndex"/>.</summary>
    public static Trip InsertStop(Trip trip, TripStop stop)
    {
        var stops = trip.Stops.ToList();
        stops.Insert(StopInsertIndex(stops, stop.Day, stop.From, trip.Departure), stop);
        return trip with { Stops = stops };
    }

    /// <summary>
    /// Only days at or after the cut move; null days stay null.
    /// </summary>
    private static int? Moved(int? day, int from, int by) => day is int d && d >= from ? d + by : day;

    /// <summary>
    /// Days, stops, nights (check-in and check-out) and transport legs (both days) all shift
    /// together, so cross-references between them keep matching.
    /// </summary>
    private static Trip Shift(Trip trip, int from, int by) => trip with
    {
        Days = trip.Days.Select(d => d.Day >= from ? d with { Day = d.Day + by } : d).ToList(),
        Stops = trip.Stops.Select(s => s with { Day = Moved(s.Day, from, by) }).ToList(),
        Nights = trip.Nights.Select(n => n with { CheckInDay = Moved(n.CheckInDay, from, by), CheckOutDay = Moved(n.CheckOutDay, from, by) }).ToList(),
        Transport = trip.Transport.Select(l => l with { Day = Moved(l.Day, from, by), ToDay = Moved(l.ToDay, from, by) }).ToList(),
    };

    /// <summary>The trip with day N's entry and the stops on that day removed, and every relative day after it moved back by
    /// one.</summary>
    public static Trip RemoveDay(Trip trip, int day) => Shift(trip with
    {
        Days = trip.Days.Where(d => d.Day != day).ToList(),
        Stops = trip.Stops.Where(s => s.Day != day).ToList(),
    }, day + 1, -1);

    /// <summary>The trip with every relative day from day N on moved forward by one — room for a day forgotten between two
    /// that were written.</summary>
    public static Trip InsertDayBefore(Trip trip, int day) => Shift(trip, day, 1);

    /// <summary>The trip's vehicles offered by one travel carrier: the operator's own catalogue when that operator is on it
    /// and the whole catalogue when it is off it, so a typed carrier no catalogue knows still names a choice.</summary>
    public static IReadOnlyList<TravelVehicle> VehiclesForCarrier(IReadOnlyList<TravelVehicle> vehicles, string carrier)
    {
        string wanted = CaseFold.Fold(carrier);
        // An empty carrier after folding narrows nothing, and the result is a copy of the whole
        // catalogue.
        if (wanted.Length == 0)
            return [.. vehicles];
        // Carriers are matched on their case-folded titles, so a difference in case alone still
        // matches.
        var own = vehicles.Where(v => CaseFold.Fold(v.OperatorTitle) == wanted).ToList();
        // When the carrier matches no operator, the whole catalogue is returned rather than an
        // empty list.
        return own.Count > 0 ? own : [.. vehicles];
    }

    /// <summary>The carriage types a vehicle is listed with, in the catalogue's order — none where the vehicle isn't listed, so
    /// a typed type no catalogue knows still names a choice.</summary>
    public static IReadOnlyList<string> CabinsForVehicle(IReadOnlyList<TravelVehicle> vehicles, string vehicleTitle)
    {
        string wanted = CaseFold.Fold(vehicleTitle);
        if (wanted.Length == 0)
            return [];
        // When several vehicles share a folded title, only the first one's cabins are used.
        return vehicles.FirstOrDefault(v => CaseFold.Fold(v.Title) == wanted) is { } vehicle
            ? [.. vehicle.Cabins.Select(c => c.Name)]
            : [];
    }
}

/// <summary>An itinerary entry, named by the trip list it belongs to and the index it holds there — the shape the bookings
/// calendar reports a selection by.</summary>
public readonly record struct TripItemRef(TripList List, int Index);

/// <summary>The dates a stay spans, its first day first, and each date's day number in the trip's own terms. The two lists
/// are parallel.</summary>
public sealed record StaySpan(IReadOnlyList<string> Dates, IReadOnlyList<int> Days);
