namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// The cost total closing a <see cref="BookingSheet"/> &#x2014; the label, then the
/// amounts in column order, then the basis note.
/// </summary>
/// <param name="Label">The total's label, e.g. &#x201C;TOTAL&#x201D; or &#x201C;GRAND TOTAL&#x201D;.</param>
/// <param name="Amounts">The aggregate amounts in column order.</param>
/// <param name="Note">The basis note shown beside the totals, e.g. &#x201C;(Rate)&#x201D; or &#x201C;(Avg Rate)&#x201D;.</param>
public sealed record BookingSheetTotals(
    string Label,
    System.Collections.Generic.IReadOnlyList<string> Amounts,
    string Note);
