using System.Collections.Generic;

namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// A booking leg &mdash; one hop of an itinerary: a train journey, a flight, a ferry crossing, a drive, a
/// transfer. A leg has two endpoints, each a place at a moment &mdash; <c>Origin</c> <c>Start</c> and
/// <c>Destination</c> <c>End</c> &mdash; and a mode. A through-ticket can span several underlying carriers;
/// <see cref="Segments"/> is where those sub-legs are kept when there are any.
///
/// <para>Value-semantic. Implements <see cref="IBookingLine"/>.</para>
/// </summary>
public sealed record BookingLegLine(
	BookingSection Section,
	string Direction,
	string Mode,
	string Carrier,
	string Number,
	string Vehicle,
	string Origin,
	string Destination,
	BookingWhen Start,
	BookingWhen End,
	int? Nights,
	string Departs,
	string Arrives,
	IReadOnlyList<BookingSegment> Segments,
	IReadOnlyList<string> Persons,
	BookingChoice Choice,
	bool ChoiceOpen,
	BookingPrice Price,
	bool Optional,
	BookingState State) : IBookingLine;
