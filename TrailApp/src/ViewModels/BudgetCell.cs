/*
 * Holds one budget grid cell's display text along with closed and negative flags.
 */
namespace TrailApp.ViewModels;

public record BudgetCell(string Text, bool Closed, bool IsNegative);
