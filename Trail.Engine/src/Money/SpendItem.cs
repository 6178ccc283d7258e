namespace Trail.Engine.Money;

/// <summary>One spend line as stored — its area, its category, and its amount and its currency.</summary>
public sealed record SpendItem(string? AreaTitle, string? Category, decimal? Amount, string? Currency);
