namespace Trail.Engine.Ledger;

/// <summary>
/// One measured line of a year's <see cref="BudgetYearOverview"/>.
/// </summary>
/// <param name="Line">The budget line this row prognosticates.</param>
/// <param name="Months">The 12 prognosed months, Jan..Dec.</param>
/// <param name="Total">The row total — the annual planned value of <see cref="Line"/>.</param>
public sealed record BudgetYearRow(
    AccountBudgetLine Line,
    IReadOnlyList<decimal> Months,
    decimal Total);

/// <summary>
/// One budgeted year's prognosis, month by month.
/// </summary>
/// <param name="Rows">One 12-month row per budget line.</param>
/// <param name="MonthTotals">All rows per month.</param>
/// <param name="Total">One number for the year.</param>
public sealed record BudgetYearOverview(
    IReadOnlyList<BudgetYearRow> Rows,
    IReadOnlyList<decimal> MonthTotals,
    decimal Total);
