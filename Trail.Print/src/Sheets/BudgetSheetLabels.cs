namespace Trail.Print.Sheets;

/// <summary>
/// The labels of a budget sheet: the two table headings, the opening-balance column, and the
/// total, plan, variance, actual and planned columns.
/// </summary>
public sealed record BudgetSheetLabels(
    string Flows,
    string Balances,
    string Opening,
    string Total,
    string Plan,
    string Variance,
    string Actual,
    string Planned);
