namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// The sheet contract's <c>Price</c>: a cost in a currency, its unit, and the total.
/// </summary>
public sealed record BookingPrice(decimal Cost, string? Currency, CostUnit Unit, decimal Total);
