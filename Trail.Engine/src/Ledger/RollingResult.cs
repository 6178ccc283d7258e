namespace Trail.Engine.Ledger;

/// <summary>
/// The rolling-budget result: the month-by-month forecast set against the plan,
/// with both totals and the variance between them.
/// </summary>
public sealed record RollingResult(
    IReadOnlyList<decimal> Forecast,
    IReadOnlyList<decimal> Plan,
    decimal ForecastTotal,
    decimal PlanTotal,
    decimal Variance);
