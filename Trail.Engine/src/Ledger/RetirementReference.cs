/*
 * Holds one year's retirement reference figures: income, named expenses, result, and wealth by
 * group.
 */
namespace Trail.Engine.Ledger;

public sealed record RetirementReference(
    int Year, int ClosedThrough, decimal Income,
    IReadOnlyDictionary<string, decimal> Expenses, decimal ExpenseTotal,
    decimal Result,
    IReadOnlyDictionary<RetirementWealthGroup, decimal> WealthEnd, decimal WealthChange);
