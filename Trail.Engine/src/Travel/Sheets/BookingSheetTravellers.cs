namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// The travellers grid heading a <see cref="BookingSheet"/> &#x2014; a bold heading,
/// the column names, and the names listed across the width of the grid.
/// </summary>
/// <param name="Heading">The bold line across the top of the grid.</param>
/// <param name="Columns">The column names in reading order.</param>
/// <param name="Names">The names spanning the width of the grid under the column names, in reading order.</param>
public sealed record BookingSheetTravellers(
    string Heading,
    System.Collections.Generic.IReadOnlyList<string> Columns,
    System.Collections.Generic.IReadOnlyList<string> Names);
