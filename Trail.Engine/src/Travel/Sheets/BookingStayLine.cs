using System.Collections.Generic;

namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// An accommodation &mdash; a stay booked on its own line: a hotel, a guesthouse, a hostel.
///
/// <para>Adds <see cref="Rooms"/> and <see cref="State"/> to the common attributes. The two stay fields
/// <c>CheckIn</c> / <c>CheckOut</c> are what sits in the "when" slot.</para>
///
/// <para>Value-semantic. Implements nothing &mdash; see <see cref="IBookingLine"/>.</para>
/// </summary>
public sealed record BookingStayLine(
	BookingSection Section,
	string Accommodation,
	string City,
	string Address,
	string Website,
	BookingWhen CheckIn,
	BookingWhen CheckOut,
	int? Nights,
	IReadOnlyList<BookingRoom> Rooms,
	BookingState State);
