using System.Collections.Generic;

namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// A room &mdash; an accommodation line.
///
/// <para>Value-semantic. Implements <see cref="IBookingLine"/>.</para>
/// </summary>
public sealed record BookingRoom(
	IReadOnlyList<string> Persons,
	BookingChoice Choice,
	bool ChoiceOpen,
	BookingPrice Price,
	bool Optional,
	BookingState State) : IBookingLine;
