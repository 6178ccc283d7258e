namespace TrailApp.ViewModels;

/// <summary>One bucket of the monthly budget matrix: its number, its column
/// header label, and whether the month is closed.</summary>
public record BudgetMonth(int Month, string Name, bool Closed);
