namespace Trail.Engine.Ledger;

/// <summary>
/// A twelve-month rolling projection: income and expense groups, their result against
/// the plan, asset and liability balances and the resulting net worth.
/// </summary>
/// <param name="Year">Four-digit calendar year.</param>
/// <param name="ClosedThrough">The last closed month of the year.</param>
/// <param name="OpeningProjected">
/// True when the opening balance is a projected figure rather than a measured one.
/// </param>
/// <param name="Unassigned">
/// Amounts that landed in no region, reported apart from the groups.
/// </param>
/// <param name="StrayLines">
/// Line ids that were neither income nor expense.
/// </param>
public sealed record RollingYear(
    int Year,
    int ClosedThrough,
    RollingGroup Income,
    RollingGroup Expense,
    RollingResult Result,
    RollingBalanceGroup Assets,
    RollingBalanceGroup Liabilities,
    RollingNet Net,
    bool OpeningProjected,
    IReadOnlyList<decimal> Unassigned,
    IReadOnlyList<int> StrayLines);

/// <summary>
/// The previous year's ledger lines and how far that year was closed.
/// </summary>
/// <param name="Lines">Every budget line of the previous year.</param>
/// <param name="ClosedThrough">The last closed month of the previous year.</param>
/// <param name="Via">Optional year the previous figures were carried over through.</param>
public sealed record PreviousBudgetYear(
    IReadOnlyList<AccountBudgetLine> Lines,
    int ClosedThrough,
    int? Via = null);

/// <summary>
/// Options for measuring a rolling year.
/// </summary>
public sealed record RollingYearOptions
{
    /// <summary>
    /// Re-expresses a recorded amount in the planned orientation; null when the amount
    /// cannot be converted.
    /// </summary>
    public Func<decimal, string, decimal?>? Convert { get; init; }

    /// <summary>
    /// Optional year whose carryover closed the opening month.
    /// </summary>
    public int? Via { get; init; }

    /// <summary>
    /// The previous year's closed months.
    /// </summary>
    public PreviousBudgetYear? Previous { get; init; }
}
