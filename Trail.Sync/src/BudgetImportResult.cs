using Trail.Engine.Ledger;

namespace Trail.Sync;

/// <summary>How a budget import went: budgets and lines counted, the years left out whole, and the
/// rows skipped with their trouble.</summary>
public sealed record BudgetImportResult(int YearsAdded, int YearsChanged, int YearsKept,
    int LinesAdded, int LinesChanged, int LinesRemoved,
    IReadOnlyList<int> LeftOut, IReadOnlyList<BudgetSkip> Skipped);
