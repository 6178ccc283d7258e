/*
 * Describes travel destinations as immutable records: a city, and a kind-tagged place such as a
 * lodging, eatery, landmark or photo spot. Both implement IVisitable and carry visit status,
 * descriptive content, a gallery, and note references to the country and state or city they belong
 * to. PlaceKinds holds the kind strings that TravelPlace.Kind is expected to hold. Each record's
 * Claim is left out of JSON.
 */
using System.Text.Json.Serialization;

using Trail.Engine.Seed;

namespace Trail.Engine.Travel;

public record TravelCity : IVisitable
{
    /// <summary>
    /// Defaults to an empty string rather than null, so a record built without a path still has a
    /// non-null Path.
    /// </summary>
    public string Path { get; init; } = "";
    public required string Title { get; init; }
    public string? CountryTitle { get; init; }
    public string? StateTitle { get; init; }
    public bool CityState { get; init; }
    public IReadOnlyList<string>? GeoLocation { get; init; }
    public bool Visited { get; init; }
    public string? LastVisit { get; init; }
    public bool VisitedFromTrips { get; init; }

    /// <summary>
    /// Collections default to empty arrays, so readers can enumerate them without null checks;
    /// GeoLocation is the exception and may be null.
    /// </summary>
    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public string? Description { get; init; }
    public string? Image { get; init; }
    public IReadOnlyList<TripPicture> Gallery { get; init; } = Array.Empty<TripPicture>();
    public IReadOnlyList<string> Highlights { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Unset links default to NoteRef.None rather than null.
    /// </summary>
    public NoteRef Country { get; init; } = NoteRef.None;
    public NoteRef State { get; init; } = NoteRef.None;
    /// <summary>
    /// Claim is neither written nor read by System.Text.Json, so a deserialized city keeps
    /// VisitClaim.None.
    /// </summary>
    [JsonIgnore]
    public VisitClaim Claim { get; init; } = VisitClaim.None;
}

public static class PlaceKinds
{
    public const string Accommodation = "accommodation";
    public const string Fnb = "fnb";
    public const string Landmark = "landmark";
    public const string Location = "location";
    public const string PhotoSpot = "photospot";
    public const string City = "city";

    /// <summary>
    /// Code that iterates All never sees City, so a new place kind needs both a constant and an
    /// entry here.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
        [Accommodation, Fnb, Landmark, Location, PhotoSpot]; // 'city' is a standalone sub-note, not part of the place scan
}

public record TravelPlace : IVisitable
{
    public string Path { get; init; } = "";
    /// <summary>
    /// Kind is a plain string, so nothing here limits it to the PlaceKinds values.
    /// </summary>
    public required string Kind { get; init; }
    public required string Title { get; init; }
    public string? CountryTitle { get; init; }
    public string? CityTitle { get; init; }
    public IReadOnlyList<string>? GeoLocation { get; init; }
    public bool Visited { get; init; }
    public string? LastVisit { get; init; }
    public bool VisitedFromTrips { get; init; }

    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();
    public string? Address { get; init; }
    public string? Website { get; init; }
    public decimal? Rating { get; init; }
    public string? AccommodationType { get; init; }    // guesthouse / hostel / address / …
    public string? AccommodationStatus { get; init; }  // open / closed
    public string? FnbType { get; init; }               // restaurant / coffeehouse / cafe / pub / bar
    public PhotoSpotDetail? PhotoSpot { get; init; }
    public string? Description { get; init; }
    public string? Image { get; init; }
    public IReadOnlyList<TripPicture> Gallery { get; init; } = Array.Empty<TripPicture>();
    public IReadOnlyList<string> Highlights { get; init; } = Array.Empty<string>();

    public NoteRef Country { get; init; } = NoteRef.None;
    public NoteRef City { get; init; } = NoteRef.None;
    /// <summary>
    /// As with TravelCity, Claim stays out of JSON and is VisitClaim.None after deserialization.
    /// </summary>
    [JsonIgnore]
    public VisitClaim Claim { get; init; } = VisitClaim.None;
}
