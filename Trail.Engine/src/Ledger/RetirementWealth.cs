/*
 * Carries a plan's computed wealth results as per-group and combined series. The mortgage series
 * is optional and null when omitted.
 */
namespace Trail.Engine.Ledger;

public sealed record RetirementWealth(
    IReadOnlyDictionary<RetirementWealthGroup, IReadOnlyList<decimal>> End,
    IReadOnlyList<decimal> Returns,
    IReadOnlyList<decimal> Assets,
    IReadOnlyList<decimal> Debts,
    IReadOnlyList<decimal> NetWorth,
    IReadOnlyList<int> ShortTermBelowZero,
    IReadOnlyList<(RetirementMortgage Mortgage, IReadOnlyList<decimal> Outstanding)>? Mortgages = null);
