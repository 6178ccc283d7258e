using System.Collections.Generic;

namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// The whole piece, end to end: who travels, then flights, hotel bookings, then the local
/// transport, then the excursions, then the totals and the open items.
/// </summary>
public sealed record BookingSheetLines(
    IReadOnlyList<string> Travellers,
    IReadOnlyList<BookingLegLine> Flights,
    IReadOnlyList<BookingStayLine> Hotels,
    IReadOnlyList<BookingLegLine> Transport,
    IReadOnlyList<BookingExcursionLine> Excursions,
    IReadOnlyList<BookingTotal> Totals,
    IReadOnlyList<BookingOpenItem> Open);

/// <summary>
/// How the piece is set down: the home currency, and the joiner placed between a label
/// and its amount.
/// </summary>
public sealed record BookingSheetOptions(string HomeCurrency, string Joiner);
