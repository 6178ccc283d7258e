namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// One domain table on a <see cref="BookingSheet"/> &#x2014; a heading (&#x201C;ROUNDTRIP
/// TRANSPORTATION&#x201D;, &#x201C;HOTEL RESERVATIONS&#x201D;, &#x201C;CAR / ROAD TRANSPORT COSTS&#x201D;,
/// &#x201C;CARD PAYMENT TRANSACTIONS&#x201D;) over its column headings, followed by one
/// row per line item.
/// </summary>
/// <param name="Heading">The bold table heading, e.g. &#x201C;CAR / ROAD TRANSPORT COSTS&#x201D;.</param>
/// <param name="Columns">The column headings in reading order.</param>
/// <param name="Rows">The line-item rows, each the same width as <paramref name="Columns"/>.</param>
public sealed record BookingSheetTable(
    string Heading,
    System.Collections.Generic.IReadOnlyList<BookingSheetColumn> Columns,
    System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<BookingSheetCell>> Rows);
