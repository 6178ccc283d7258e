using Trail.Engine.Travel.Costs;

namespace Trail.Engine.Travel.Sheets;

/// <summary>An expense summary for a trip, with every figure derived from the trip's own
/// bookings, item estimates and participants by the cost calculators.</summary>
public sealed record CostSheet(
    string Title,
    /// <summary>The title of the trip's country, when known.</summary>
    string? Subtitle,
    string DateRange,
    /// <summary>One line per currency other than the trip's, with its stated rate where there is one.</summary>
    IReadOnlyList<string> CurrencyLines,
    /// <summary>The planned, committed, optional and paid totals, each only when known.</summary>
    IReadOnlyList<CostSheetSummary> Summary,
    /// <summary>One row per booking and estimate line, by category and then by date.</summary>
    IReadOnlyList<CostSheetRow> Rows,
    /// <summary>The per-category breakdown, followed by the committed and budget totals.</summary>
    IReadOnlyList<CostSheetTotalRow> Totals,
    /// <summary>Optional item estimates; null when there are none.</summary>
    CostSheetOptional? Optional,
    /// <summary>What each person paid and owes; empty unless at least two people paid.</summary>
    IReadOnlyList<string> Balances,
    /// <summary>The payments that settle the balances; empty unless at least two people paid.</summary>
    IReadOnlyList<string> Transfers,
    CostSheetLabels Labels,
    string Caveat,
    string Footer);
