namespace Trail.Engine.Travel.Costs;

/// <summary>
/// An exchange rate stated for a currency.
/// </summary>
public sealed record StatedRate(string Currency, decimal Rate);
