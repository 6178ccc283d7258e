namespace TrailApp.ViewModels;

/// <summary>One line in the result panel: a label, the formatted planned and actual
/// values, what is left, and whether that is negative.</summary>
public record BudgetMeasureLine(string Label, string Planned, string Actual, string Left, bool LeftNegative);
