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
}
