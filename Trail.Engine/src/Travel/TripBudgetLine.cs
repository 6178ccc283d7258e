namespace Trail.Engine.Travel;

/// <summary>A row of the budget.</summary>
public record TripBudgetLine(string Category, decimal? Amount);
