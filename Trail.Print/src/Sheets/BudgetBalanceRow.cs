using System.Collections.Generic;

namespace Trail.Print.Sheets;

/// <summary>
/// One row of a budget balance sheet: a header row, a balance line carrying its opening balance and
/// per-month balances, or a subtotal. It has no plan or variance columns, so it keeps its own row
/// shape rather than reusing the flow rows.
/// </summary>
public sealed record BudgetBalanceRow(
    BudgetRowKind Kind,
    string Label,
    int Depth,
    IReadOnlyList<string> Marks,
    string Opening,
    IReadOnlyList<string> Months,
    IReadOnlyList<bool> Negative);
