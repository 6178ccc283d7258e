namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// One leg of an itinerary — the sheet contract's <c>segment</c>: a flight
/// (<c>Carrier</c>/<c>Number</c> with <c>Departs</c>/<c>Arrives</c>), a stay
/// (<c>Nights</c>), or a drive (neither).
/// </summary>
public sealed record BookingSegment(
    string? Carrier,
    string? Number,
    string? Origin,
    string? Destination,
    BookingWhen? Start,
    int? Nights,
    string? Departs,
    string? Arrives);
