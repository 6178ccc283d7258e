namespace Trail.Engine.Travel;

/// <summary>An exchange rate for <see cref="Currency"/>.</summary>
public record TripRate(string Currency, decimal? Rate);
