
namespace Trail.Engine.Ledger;

/// <summary>
/// The Retirement tab's whole plan year by year, without asking how to fund it: every year's
/// phase, block and costs, and the surplus the plan leaves — per year and as the pot at the end
/// of that year. <paramref name="CoupleOverlapYears"/> lists the years the two household members
/// draw on top of each other.
/// </summary>
public sealed record RetirementOverview(
	IReadOnlyList<int> Years,
	IReadOnlyList<RetirementRow> Rows,
	IReadOnlyDictionary<RetirementBlock, IReadOnlyList<decimal>> Totals,
	IReadOnlyList<decimal> Surplus,
	IReadOnlyList<decimal> Capital,
	IReadOnlyList<decimal> Change,
	IReadOnlyList<decimal> WealthEnd,
	IReadOnlyList<int> CoupleOverlapYears,
	RetirementWealth? Groups = null,
	RetirementInterest? Interest = null);

/// <summary>One plan, settled year by year.</summary>
/// <param name="Surplus">What the plan's own income left beyond the retirement costs, per year.</param>
/// <param name="Change">What the plan's funding changed on the per-year bottom line.
/// <see cref="ChangeTotal"/> sums the readings year for year.</param>
/// <param name="WealthEnd">What the plan leaves idle at the end of each year.</param>
/// <param name="Totals">The plan's per-year costs, kept next to the surplus so one table can
/// carry a year per plan.</param>
/// <param name="Interest">What the pot earns on deposit, per year; absent when the pot's
/// accounts carry no rate.</param>
public sealed record RetirementCompared(
	RetirementPlanInfo Plan,
	IReadOnlyList<decimal?> Surplus,
	IReadOnlyList<decimal?> Change,
	IReadOnlyList<decimal?> WealthEnd,
	decimal SurplusTotal,
	decimal ChangeTotal,
	IReadOnlyDictionary<RetirementBlock, IReadOnlyList<decimal?>> Totals,
	IReadOnlyDictionary<RetirementBlock, decimal> TotalSums,
	IReadOnlyList<decimal?>? Interest = null,
	decimal InterestSum = 0m);

/// <summary>Several plans, year by year, on the years they all reach.</summary>
public sealed record RetirementComparison(
	IReadOnlyList<int> Years,
	IReadOnlyList<RetirementCompared> Plans);
