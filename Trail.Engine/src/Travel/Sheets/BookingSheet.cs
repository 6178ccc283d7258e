namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// A generic <b>booking sheet</b> &#x2014; the printable spend overview that rolls
/// one or more trips up into one booking. Every flight, hotel, car and train
/// line is grouped under its own table, the cost total closes the sheet, the
/// ground-transport block is left open for later, and the travellers are
/// listed in a grid at the top.
/// </summary>
public sealed record BookingSheet(
    string Title,
    string Subtitle,
    string DateRange,
    BookingSheetTravellers Travellers,
    System.Collections.Generic.IReadOnlyList<BookingSheetTable> Tables,
    BookingSheetTotals Totals,
    BookingSheetOpen Open,
    string Caveat,
    string Footer);
