using System.Collections.Generic;

namespace Trail.Engine.Travel;

/// a single displayable row of the itinerary flow: a clock "from – to" (+n when the row
/// lasts into a later day), a kind, the row text and secondary detail. Night rows carry the
/// calendar date where they end instead of a clock
public record ItineraryLine(string? Time, ItineraryLineKind Kind, string Text, string? Detail)
{
	/// not taken rows stay in the flow but should be rendered as optional
	public bool Optional { get; init; }

	/// night rows only: the date where the night ends, the other side of the range
	public string? UntilDate { get; init; }

	/// night rows without an absolute check out date: the day number where the night ends
	public int? UntilDay { get; init; }

	/// the stored trip item this row was built from, for navigating into the right tile
	public TripItemRef? Source { get; init; }
}

/// consecutive same day itinerary rows grouped under an optional day header
public record ItineraryDay(int? Number, string? Date, string? Title, string? Note, IReadOnlyList<ItineraryLine> Lines);
