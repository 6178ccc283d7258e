using System;
using System.Collections.Generic;
using System.Globalization;
using TrailApp.Localization;
using Trail.Engine.Travel;
using Trail.Engine.Travel.Costs;

namespace TrailApp.ViewModels;

/// <summary>The client's words for the values the travel engine reports. An unknown
/// value shows as itself rather than as a gap.</summary>
public static class TravelWords
{
    public static string Status(string status) => TravelStatuses.Read(status) switch
    {
        null => status ?? "",
        var kind => Enum.TryParse(kind, out TravelStatusKind word) ? Loc.T($"travelStatus.{word}") : status ?? "",
    };

    public static string Mode(string mode) =>
        string.IsNullOrEmpty(mode) || char.IsDigit(mode[0]) || !Enum.TryParse(mode, true, out LegMode word)
            ? mode ?? ""
            : Loc.T($"legMode.{word}");

    public static string Direction(TripLeg leg) => Loc.T($"legDirection.{(leg.IsInbound ? LegDirection.Inbound : LegDirection.Outbound)}");

    public static string Unit(CostUnit unit) => Loc.T($"costUnit.{unit}");

    public static string Category(BookingCategory category) => Loc.T($"bookingCategory.{category}");

    public static string BookingState(BookingStatus status) => Loc.T($"bookingStatus.{status}");

    public static string Type(PlaceType type) => Loc.T($"placeType.{type}");

    public static PlaceType TypeOfKind(string kind) => kind switch
    {
        "accommodation" => PlaceType.Accommodation,
        "fnb" => PlaceType.Fnb,
        "landmark" => PlaceType.Landmark,
        "photospot" => PlaceType.PhotoSpot,
        _ => PlaceType.Location,
    };

    public static string KindOf(PlaceType type) => type switch
    {
        PlaceType.Accommodation => "accommodation",
        PlaceType.Fnb => "fnb",
        PlaceType.Landmark => "landmark",
        PlaceType.Location => "location",
        PlaceType.PhotoSpot => "photospot",
        _ => null,
    };

    public static string Stars(decimal? rating) =>
        rating is > 0
            ? new string('★', (int)Math.Round(rating.Value)) + new string('☆', Math.Max(0, 5 - (int)Math.Round(rating.Value)))
            : "";

    /// <summary>A clock as the client reads a time: the times on the line, and a
    /// '+N' after the end to say how many days later it lands.</summary>
    public static string Clock(ClockSpan clock)
    {
        if (clock == null) return "";
        // The day offset is shown only when it is positive and there is an end time to attach it
        // to; a lone start time drops it.
        var arrives = clock.NextDays is int n && n > 0 ? $" +{n}" : "";
        return (clock.From, clock.To) switch
        {
            (not null, not null) => $"{clock.From}–{clock.To}{arrives}",
            (not null, null) => clock.From,
            (null, { } latest) => $"{Loc.T("trips.untilTime", latest)}{arrives}",
            _ => "",
        };
    }

    /// <summary>The date of a leg's end, or ''Day n'' when it has no date.</summary>
    public static string Endpoint(EndpointLabel point) =>
        point == null ? "" : point.Date is not null ? Formats.DayMonth(point.Date) : point.Day is int day ? Loc.T("trips.day", day) : "";

    /// <summary>The dates a trip runs between, with its length in days.</summary>
    public static string Dates(Trail.Engine.Travel.Trip trip)
    {
        var from = Itinerary.DatePart(trip.Departure);
        var to = Itinerary.DatePart(trip.Return);
        if (from == null) return "";
        // A return on the same day as departure, or no return at all, shows a single date and no
        // day count.
        if (to == null || to == from) return Formats.Date(from);
        // Both dates are read as yyyy-MM-dd and the count includes both ends, so 2024-05-01 to
        // 2024-05-03 gives 3 days.
        var days = DateOnly.ParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture).DayNumber
                 - DateOnly.ParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture).DayNumber + 1;
        return Loc.T("trips.dates", Formats.Date(from), Formats.Date(to), days);
    }

    /// <summary>A route on one line: one place, or its two ends.</summary>
    public static string Route(IReadOnlyList<string> route) => route.Count switch
    {
        1 => route[0],
        2 => Loc.T("trips.route", route[0], route[1]),
        _ => "",
    };

    /// <summary>What the estimate shows for a line that has no title, so a leg reads as
    /// its route, and the separator between the parts of one.</summary>
    public static EstimateLabelWords EstimateWords => new(
        Loc.T("trips.routeJoiner"),
        Loc.T("trips.unnamedLeg"),
        Loc.T("trips.unnamedNight"),
        Loc.T("trips.unnamedStop"));

    public static string Money(decimal? amount, string currency) =>
        amount is not null ? Formats.Money(amount, currency) : Loc.T("costs.notPriced");
}

/// <summary>One item on a day's timeline, as the client reads it, one line in one
/// day: its time, which kind it is, and its text.</summary>
public sealed record TripLineView(TripItemRef Source, string Time, string Kind, string Text, string Detail,
    string Cost, bool Untaken, bool Marker)
{
    /// <summary>
    /// Detail and Cost are expected to be non-null; an empty string means there is nothing to show.
    /// </summary>
    public bool HasDetail => Detail.Length > 0;

    public bool HasCost => Cost.Length > 0;

    /// <summary>The link the detail opens, when it has one.</summary>
    public string Link { get; init; }

    public bool HasLink => Link is not null;
}

/// <summary>One day of a trip, as the client reads it: what is placed on it, and in
/// what order.</summary>
public sealed record TripDayView(int? Number, string Date, string Weekday, string DayOfMonth,
    string DayLabel, string Heading, string Title, string Note, IReadOnlyList<TripLineView> Lines)
{
    /// <summary>The title the day carries, when it carries one.</summary>
    public bool HasTitle => Title.Length > 0;

    /// <summary>A note was set on this day.</summary>
    public bool HasNote => !string.IsNullOrWhiteSpace(Note);
}

/// <summary>One kind of spending on the Costs screen, as the client says it</summary>
public sealed record CostRow(string Label, string Planned, string Committed, string Paid, string Left, bool Over);
