namespace Trail.Engine.Travel;

/// <summary>How a line's cost is billed: once, per night, per day, or per person.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(CostUnitJson))]
public enum CostUnit
{
    Total,
    Night,
    Day,
    PerPerson,
}

/// <summary>The kind of thing a booking is.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(BookingCategoryJson))]
public enum BookingCategory
{
    Flight,
    Accommodation,
    Transit,
    Ticket,
    Other,
}

/// <summary>Where a booking stands.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(BookingStatusJson))]
public enum BookingStatus
{
    Tentative,
    Booked,
    Paid,
    Cancelled,
    Refunded,
}

/// <summary>The lists of a trip's plan a line belongs to.</summary>
public enum TripList
{
    Stops,
    Nights,
    Transport,
    /// <summary>The transport legs, as the line sheet names them.</summary>
    Legs = Transport,
}

/// <summary>What an itinerary entry is: a stop, a night, a leg, or a leg's departure or arrival on a day.</summary>
public enum ItineraryEntryKind
{
    Stop,
    Night,
    Leg,
    LegDeparture,
    LegArrival,
    Arrival = LegArrival,
}

/// <summary>What an itinerary line shows.</summary>
public enum ItineraryLineKind
{
    Stop,
    Sight,
    Leg,
    ArrivalLeg,
    Night,
    Arrival = ArrivalLeg,
}

/// <summary>What a gallery row shows: a trip's pictures or a photo spot's.</summary>
public enum GalleryType
{
    Trip,
    PhotoSpot,
}

/// <summary>A city or place that can be visited, with its visit facts.</summary>
public interface IVisitable
{
    string Path { get; }
    string Title { get; }
    string? CountryTitle { get; }
    bool Visited { get; }
    string? LastVisit { get; }
    bool VisitedFromTrips { get; }
}

/// <summary>What every costed line of a trip's plan carries: a stop, a night, a leg.</summary>
public interface ITripCostLine
{
    decimal? Cost { get; }
    string? Currency { get; }
    CostUnit CostUnit { get; }
    IReadOnlyList<string> Persons { get; }
    IReadOnlyList<TripVariant> Variants { get; }
    bool Optional { get; }
    bool Chosen { get; }
}

/// <summary>One trip on one day of the calendar, with that day's non-optional itinerary lines.</summary>
public sealed record PlannedTripDay(Trip Trip, string Day, IReadOnlyList<ItineraryLine> Lines);
