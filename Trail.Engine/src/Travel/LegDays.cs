namespace Trail.Engine.Travel;

using System;
using System.Collections.Generic;
using System.Linq;
using Trail.Engine.Ledger;
using Trail.Engine.Text;

/// <summary>
/// The day axis over a trip's legs: the legs departing on and arriving on a given day, and
/// the day numbers the legs span. A leg belongs to the day it leaves on and, when it arrives
/// on a later day, to that day as well
/// </summary>
public static class LegDays
{
    /// <summary>
    /// A leg departs on the day key of its start endpoint, which may be a date or a "#N" form
    /// matching ItineraryDayId.Key.
    /// </summary>
    private static string? DepartureKey(LegSpan leg, string? departure) => RelativeDays.DayKey(leg.Start, departure);

    private static string? ArrivalKey(LegSpan leg, string? departure)
    {
        // A same-day, backward or unresolved leg has no arrival key, so it is listed only on its
        // departure day and never counted twice for one day.
        if (RelativeDays.DayOffset(leg.Start, leg.End, departure) is not >0)
        {
            return null;
        }

        // The returned key must be in the same form as ItineraryDayId.Key for ArrivingOn's string
        // equality to match.
        return RelativeDays.DayKey(leg.End, departure);
    }

    /// <summary>
    /// Indexes of the legs departing on the day, in order; empty when the day has no key
    /// </summary>
    public static IReadOnlyList<int> DepartingOn(IReadOnlyList<LegSpan> legs, ItineraryDayId day, string? departure)
    {
        string? Key = day.Key;
        // A day with neither a date nor a number can match no leg, and comparing against null
        // would otherwise match every leg whose key is null.
        if (Key is null)
        {
            return [];
        }

        // The indexes returned refer to positions in the given list, so callers must index the
        // same list they passed in.
        return [.. Enumerable.Range(0, legs.Count).Where(i => DepartureKey(legs[i], departure) == Key)];
    }

    /// <summary>
    /// Indexes of the legs arriving on the day after departing on an earlier one, in order;
    /// empty when the day has no key
    /// </summary>
    public static IReadOnlyList<int> ArrivingOn(IReadOnlyList<LegSpan> legs, ItineraryDayId day, string? departure)
    {
        string? Key = day.Key;
        if (Key is null)
        {
            return [];
        }

        // A leg counted here is also returned by DepartingOn for its start day, so one leg can
        // appear on two days.
        return [.. Enumerable.Range(0, legs.Count).Where(i => ArrivalKey(legs[i], departure) == Key)];
    }

    /// <summary>
    /// The day numbers a trip's legs span, ascending - each end's written number, else its
    /// date's day number relative to the departure; the empty list when none resolves
    /// </summary>
    public static IReadOnlyList<int> DayNumbers(IReadOnlyList<LegSpan> legs, string? departure)
    {
        // A sorted set keeps the result ascending and collapses repeats when several legs touch
        // the same day.
        SortedSet<int> Days = [];
        foreach (LegSpan Leg in legs)
        {
            void Add(string? key, int? own)
            {
                if (key is null)
                {
                    return;
                }

                // A written day number wins over the date; a date is turned into a number relative
                // to the departure only when no number is written, and the end is skipped when
                // neither gives one.
                if ((own ?? RelativeDays.DayOfDate(departure, key)) is { } day)
                {
                    Days.Add(day);
                }
            }

            Add(DepartureKey(Leg, departure), Leg.Day);
            // The arrival end is added only for a leg that lands on a later day, because
            // ArrivalKey is null otherwise.
            Add(ArrivalKey(Leg, departure), Leg.ToDay);
        }

        return [.. Days];
    }
}

/// <summary>
/// Folds of a leg's segments into the leg: which segments carry anything, and the leg's
/// ends taken from its segments
/// </summary>
public static class LegSegments
{
    /// <summary>
    /// Whether a value carries any non-blank text
    /// </summary>
    private static bool Says(string? value) => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// The segments that carry any value; blank segments are dropped
    /// </summary>
    public static IReadOnlyList<TripLegSegment> Kept(IEnumerable<TripLegSegment> segments) =>
        [.. (segments ?? []).Where(s => Says(s.Number) || Says(s.Origin) || Says(s.Destination)
                                        || Says(s.Departure) || Says(s.Arrival) || Says(s.From) || Says(s.To))];

    /// <summary>
    /// A leg with its segment ends folded in: a single segment fills the leg's missing
    /// carrier, number, origin, destination, days, and times, and is dropped; several
    /// segments set the leg's origin, departure day, and departure time from the first and
    /// its destination, arrival day, and arrival time from the last. Blank segments count
    /// as none
    /// </summary>
    public static TripLeg WithSegmentEnds(TripLeg leg)
    {
        IReadOnlyList<TripLegSegment> Segments = Kept(leg.Segments);
        if (Segments.Count == 0)
        {
            return leg.Segments.Count == 0 ? leg : leg with { Segments = [] };
        }

        if (Segments.Count == 1)
        {
            TripLegSegment Segment = Segments[0];
            return leg with
            {
                Carrier = leg.Carrier ?? Segment.Carrier,
                Number = leg.Number ?? Segment.Number,
                Origin = leg.Origin ?? Segment.Origin,
                Destination = leg.Destination ?? Segment.Destination,
                Day = leg.Day ?? Segment.Day,
                ToDay = leg.ToDay ?? Segment.ToDay,
                From = leg.From ?? Segment.From,
                To = leg.To ?? Segment.To,
                Segments = [],
            };
        }

        TripLegSegment First = Segments[0];
        TripLegSegment Last = Segments[Segments.Count - 1];
        return leg with
        {
            Origin = First.Origin,
            Destination = Last.Destination,
            Day = First.Day,
            ToDay = Last.ToDay ?? Last.Day,
            From = First.From,
            To = Last.To,
            Number = null,
            Segments = Segments,
        };
    }

    /// <summary>
    /// A leg in its written form: with several segments, the leg's own ends, days, times,
    /// and number are cleared and the segments kept; with one, the segment's trimmed values
    /// take the leg's place where present and the segment is dropped
    /// </summary>
    public static TripLeg AsWritten(TripLeg leg)
    {
        IReadOnlyList<TripLegSegment> Segments = Kept(leg.Segments);
        if (Segments.Count >= 2)
        {
            return leg with
            {
                Origin = null,
                Destination = null,
                Day = null,
                ToDay = null,
                From = null,
                To = null,
                Number = null,
                Segments = Segments,
            };
        }

        if (Segments.Count == 0)
        {
            return leg with { Segments = [] };
        }

        TripLegSegment Segment = Segments[0];
        return leg with
        {
            Carrier = Said(leg.Carrier) ?? Said(Segment.Carrier),
            Number = Said(Segment.Number) ?? leg.Number,
            Origin = Said(Segment.Origin) ?? leg.Origin,
            Destination = Said(Segment.Destination) ?? leg.Destination,
            Day = Segment.Day ?? leg.Day,
            ToDay = Segment.ToDay ?? leg.ToDay,
            From = Said(Segment.From) ?? leg.From,
            To = Said(Segment.To) ?? leg.To,
            Segments = [],
        };
    }

    /// <summary>
    /// A value trimmed; blank values fold to none
    /// </summary>
    internal static string? Said(string? value) => !string.IsNullOrWhiteSpace(value) ? JsText.Trim(value) : null;
}
