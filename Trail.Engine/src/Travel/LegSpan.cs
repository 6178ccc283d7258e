namespace Trail.Engine.Travel;

/// the travel part of a leg or chain segment: departure and arrival day numbers (null when
/// unknown) and the places where departure and arrival happen. Shared by legs and their
/// journey segments
public readonly record struct LegSpan(int? Day, int? ToDay, string? From, string? To)
{
	/// where this span departs
	public RelativeEndpoint Start => new(Day, From);

	/// where this span arrives
	public RelativeEndpoint End => new(ToDay, To);

	/// <summary>
	/// the leg and segment overloads copy the same four fields, so both render through the same
	/// endpoints
	/// </summary>
	public static LegSpan Of(TripLeg leg) => new(leg.Day, leg.ToDay, leg.From, leg.To);

	public static LegSpan Of(TripLegSegment segment) => new(segment.Day, segment.ToDay, segment.From, segment.To);
}
