/*
 * Immutable records carrying retirement projection inputs (starting wealth, mortgages) and
 * per-mortgage and credit interest rows with totals.
 */
namespace Trail.Engine.Ledger;

public sealed record RetirementWealthStart(decimal Opening, decimal Return = 0m);

public sealed record RetirementMortgage(Guid Id, string Name, decimal Opening, decimal Rate = 0m);

public sealed record RetirementInterestRow(RetirementMortgage Mortgage, decimal Rate,
    IReadOnlyList<decimal> Years);

/// <summary>
/// The records hold MortgageTotal and Total as given and compute neither, so whoever builds them
/// keeps them consistent.
/// </summary>
public sealed record RetirementInterest(
    IReadOnlyList<RetirementInterestRow> Mortgages,
    IReadOnlyList<decimal> MortgageTotal,
    RetirementInterestRow Credits,
    IReadOnlyList<decimal> Total);
