using System.Collections.Generic;

namespace Trail.Print.Sheets;

/// <summary>
/// One row of a budget flow sheet, in render terms: a header row, a body row or a subtotal. Every
/// column is already formatted as text.
/// </summary>
public sealed record BudgetFlowRow(
    BudgetRowKind Kind,
    string Label,
    int Depth,
    IReadOnlyList<string> Marks,
    IReadOnlyList<string> Months,
    string Total,
    string Plan,
    string Variance,
    IReadOnlyList<bool> Negative);
