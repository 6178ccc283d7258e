namespace Trail.Engine.Travel;

/// <summary>
/// One leg of a journey.
/// </summary>
public record TripLegSegment
{
    public string? Carrier { get; init; }
    public string? Number { get; init; }
    public string? Origin { get; init; }
    public string? Destination { get; init; }
    public int? Day { get; init; }
    /// <summary>
    /// Null when the leg ends on its starting day; otherwise the day it arrives.
    /// </summary>
    public int? ToDay { get; init; }
    public string? From { get; init; }
    public string? To { get; init; }
    /// <summary>The departure as the segment writes it, where it names one apart from From.</summary>
    public string? Departure { get; init; }
    /// <summary>The arrival as the segment writes it, where it names one apart from To.</summary>
    public string? Arrival { get; init; }
}
