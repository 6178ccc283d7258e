namespace Trail.Engine.Travel;

using System.Collections.Generic;
using System.Linq;
using Trail.Engine.Ledger;

/// <summary>
/// The presentation of a day-stamped journey: the schedule times, the dated or day-numbered
/// endpoint labels, the carrier-led service, and the intermediate stops
/// </summary>
public static class JourneyText
{
    /// <summary>
    /// A day-stamped leg's departure-to-arrival clock time, with the arrival's day offset
    /// when it lands on a later day. Null when neither endpoint is a simple clock time
    /// </summary>
    public static ClockSpan? LegClock(LegSpan leg, string? departure)
    {
        // Each endpoint is reduced to a bare clock time independently, so a span can come back
        // with only one side filled and the other null.
        string? From = RelativeDays.ClockTime(leg.From);
        string? To = RelativeDays.ClockTime(leg.To);
        if (From is null && To is null)
        {
            return null;
        }

        // The offset is resolved from the day stamps and the trip's departure, not from the clock
        // times, so a leg written 23:00 to 01:00 on the same day gets no offset.
        int? Offset = RelativeDays.DayOffset(leg.Start, leg.End, departure);

        // An offset is attached only when there is an arrival clock to hang it on and the arrival
        // is strictly later; zero or negative offsets are dropped.
        return new ClockSpan(From, To, To is not null && Offset is > 0 ? Offset : null);
    }

    /// <inheritdoc cref="LegClock(LegSpan, string?)"/>
    public static ClockSpan? LegClock(TripLeg leg, string? departure) => LegClock(LegSpan.Of(leg), departure);

    /// <summary>
    /// True when a day-stamped stop is carried past midnight: its arrival clock reads
    /// earlier than its departure
    /// </summary>
    public static bool StopEndsNextDay(int? day, string? from, string? to)
    {
        // An undated stop is never treated as overnight, even when its clock times wrap, since
        // there is no day to carry forward.
        if (!day.HasValue)
        {
            return false;
        }

        string? From = RelativeDays.ClockTime(from);
        string? To = RelativeDays.ClockTime(to);
        // Ordinal comparison of the clock strings orders them by time only if ClockTime yields a
        // fixed-width form; equal times count as same-day, for example "01:00" against "23:00"
        // reads as next day.
        return From is not null && To is not null && string.CompareOrdinal(To, From) < 0;
    }

    /// <summary>
    /// A day-stamped stop's departure-to-arrival span: the departure on its own day, the
    /// arrival on the same day or, for a stop that wears StopEndsNextDay, the next.
    /// Null when neither endpoint is a simple clock time
    /// </summary>
    public static ClockSpan? StopClock(int? day, string? from, string? to, string? departure)
    {
        // The stop is turned into a one-day or two-day leg so that it shares LegClock's offset
        // rule; for day 3 ending past midnight the leg runs from day 3 to day 4.
        int? ToDay = day is { } d ? d + (StopEndsNextDay(day, from, to) ? 1 : 0) : null;
        return LegClock(new LegSpan(day, ToDay, from, to), departure);
    }

    /// <inheritdoc cref="StopClock(int?, string?, string?, string?)"/>
    public static ClockSpan? StopClock(TripStop stop, string? departure) =>
        StopClock(stop.Day, stop.From, stop.To, departure);

    /// <summary>
    /// A resolved leg's overnight count - its arrival day after its departure's;
    /// Null for a same-day or unresolved leg
    /// </summary>
    public static int? LegNights(LegSpan leg, string? departure)
    {
        if (RelativeDays.DayOffset(leg.Start, leg.End, departure) is { } offset && offset > 0)
        {
            return offset;
        }

        return null;
    }

    /// <summary>
    /// A point's endpoint as its label: the ledger's date, else "Day N"; Null when the
    /// point wears neither day
    /// </summary>
    public static EndpointLabel? Endpoint(RelativeEndpoint point, string? departure)
    {
        string? Date = RelativeDays.EndpointDate(point, departure);
        if (!string.IsNullOrEmpty(Date))
        {
            // A date that fails to parse yields no label at all rather than falling back to the
            // day number.
            return IsoDays.ParseTitle(Date) is { } Day ? new EndpointLabel(IsoDays.Format(Day), null) : null;
        }

        return point.Day is { } day ? new EndpointLabel(null, day) : null;
    }

    /// <summary>
    /// True when a leg states its arrival day: it arrives a day or more after its departure,
    /// and either more than one day later or at something other than a bare clock time.
    /// A same-day leg, or one whose offset could not be resolved, says nothing of the day
    /// </summary>
    public static bool StatesItsSpan(LegSpan leg, int? offset)
    {
        // A one-day offset with a bare arrival clock is already shown by LegClock's offset, so the
        // arrival day is repeated only for longer spans or a non-clock arrival.
        return offset is >= 1 && (offset > 1 || RelativeDays.ClockTime(leg.To) is null);
    }

    /// <summary>
    /// A day-stamped leg's departure-to-arrival read: both endpoints' labels and the
    /// arrival's offset from the departure when the leg states its span; else the
    /// departure's label alone. Null when no label applies
    /// </summary>
    public static LegWhen? When(LegSpan leg, string? departure)
    {
        EndpointLabel? Start = Endpoint(leg.Start, departure);
        int? Offset = RelativeDays.DayOffset(leg.Start, leg.End, departure);
        if (StatesItsSpan(leg, Offset))
        {
            EndpointLabel? End = Endpoint(leg.End, departure);
            // Both labels can be missing while the span still qualifies, in which case the whole
            // read is dropped.
            return Start is null && End is null ? null : new LegWhen(Start, End, Offset);
        }

        return Start is null ? null : new LegWhen(Start, null);
    }

    /// <inheritdoc cref="When(LegSpan, string?)"/>
    public static LegWhen? When(TripLeg leg, string? departure) => When(LegSpan.Of(leg), departure);

    /// <summary>
    /// A leg's route - origin then destination, each only where non-empty
    /// </summary>
    public static IReadOnlyList<string> LegRoute(TripLeg leg) =>
        [.. new[] { leg.Origin, leg.Destination }.Where(end => !string.IsNullOrEmpty(end)).Select(end => end!)];

    /// <summary>
    /// A leg's service - its carrier and its segments' flight numbers, or the leg's own
    /// number where no segment carries one. Null when neither names the leg
    /// </summary>
    public static LegService? Service(string? carrier, string? number, IReadOnlyList<TripLegSegment>? segments)
    {
        List<string> Numbers =
        [
            .. (segments ?? [])
                .Select(s => s.Number)
                .Where(n => !string.IsNullOrEmpty(n))
                .Select(n => n!),
        ];
        // The leg's own number is used only when no segment carries one, so segment numbers always
        // take precedence.
        if (Numbers.Count == 0 && !string.IsNullOrEmpty(number))
        {
            Numbers.Add(number);
        }

        LegService Service = new(string.IsNullOrEmpty(carrier) ? null : carrier, Numbers);
        // An empty service text means neither a carrier nor any number was found.
        return Service.Text == "" ? null : Service;
    }

    /// <inheritdoc cref="Service(string?, string?, IReadOnlyList{TripLegSegment})"/>
    public static LegService? Service(TripLeg leg) => Service(leg.Carrier, leg.Number, leg.Segments);

    /// <summary>
    /// A leg's in-between ends - the destinations of all its segments but the last;
    /// empty when the leg has no segments
    /// </summary>
    public static IReadOnlyList<string> Via(IReadOnlyList<TripLegSegment>? segments)
    {
        if (segments is not { Count: > 0 })
        {
            return [];
        }

        // The last segment's destination is the leg's destination, so it is left out; blank
        // intermediate destinations are skipped rather than kept as gaps.
        return
        [
            .. segments.Take(segments.Count - 1)
                .Select(s => s.Destination)
                .Where(p => !string.IsNullOrEmpty(p))
                .Select(p => p!),
        ];
    }

    /// <inheritdoc cref="Via(IReadOnlyList{TripLegSegment})"/>
    public static IReadOnlyList<string> Via(TripLeg leg) => Via(leg.Segments);
}

/// <summary>
/// The day a journey item belongs to - by its written date when it carries one and by its
/// day number otherwise
/// </summary>
public readonly record struct ItineraryDayId(string? Date, int? Number)
{
    /// <summary>
    /// The comparison key - the date, else "#" and the day number; Null when the item
    /// belongs to no day at all
    /// </summary>
    public string? Key => Date ?? (Number is { } n ? $"#{n}" : null);
}
