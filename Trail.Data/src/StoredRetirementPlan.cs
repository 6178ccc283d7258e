using Trail.Engine.Ledger;

namespace Trail.Data;

/// <summary>One retirement plan, with the record id its JSON is stored under.</summary>
public sealed record StoredRetirementPlan(Guid Uid, RetirementPlanInfo Plan, IReadOnlyList<RetirementLine> Lines);
