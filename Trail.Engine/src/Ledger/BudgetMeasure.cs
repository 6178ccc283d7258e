namespace Trail.Engine.Ledger;

/// <summary>
/// One account measured against a month or a range — its prognosticated value beside its
/// detected value.
/// </summary>
/// <param name="Account">The budget account.</param>
/// <param name="Number">The account's chart position.</param>
/// <param name="Planned">The prognosis over the walked range.</param>
/// <param name="Actual">The detected total.</param>
/// <param name="Left">Planned minus actual.</param>
/// <param name="Note">Why a planned value did not resolve, when one did not.</param>
public sealed record BudgetMeasureRow(
    Account Account,
    int Number,
    decimal Planned,
    decimal Actual,
    decimal Left,
    string Note);

/// <summary>
/// One range of a folder against its prognosis, with the budgeted and unbudgeted rows and totals.
/// </summary>
public sealed record BudgetMeasure(
    int Year,
    int Month,
    string From,
    string To,
    IReadOnlyList<BudgetMeasureRow> Rows,
    IReadOnlyList<BudgetMeasureRow> Unbudgeted,
    decimal PlannedTotal,
    decimal ActualTotal,
    decimal Variance);
