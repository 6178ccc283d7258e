using System.Collections.Generic;
using Avalonia;

namespace TrailApp.ViewModels;

/// <summary>One shaped line of the budget matrix: a kind, an indent level, a label,
/// one cell per bucket, and the measure columns.</summary>
public record BudgetRow(
    ReportLineKind Kind,
    int Level,
    string Label,
    IReadOnlyList<BudgetCell> Months,
    string Forecast,
    string Plan,
    string Variance,
    bool VarianceNegative)
{
    /// <summary>Indent the row by a fixed gap for each level.</summary>
    public Thickness Indent => new(Level * 14, 0, 0, 0);

    /// <summary>
    /// Only a Group line counts as a group; every other kind, including Total, reads false here.
    /// </summary>
    public bool IsGroup => Kind == ReportLineKind.Group;

    /// <summary>
    /// Group and Total are separate kinds, so a row is never both at once.
    /// </summary>
    public bool IsTotal => Kind == ReportLineKind.Total;
}
