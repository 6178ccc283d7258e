namespace Trail.Data;

/// <summary>One currency's rate, as the <see cref="Stores.ExchangeRatesSetting"/> setting stores the list.</summary>
public sealed record ExchangeRate(string Currency, decimal Rate);
