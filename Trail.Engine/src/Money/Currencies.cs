using Trail.Engine.Ledger;

namespace Trail.Engine.Money;

/// <summary>Currency codes and per-currency sums – one shared home, so
/// every record spells a currency the same way and no total mixes the
/// amounts of two currencies. <see cref="NormalizeCurrency"/> is the one
/// spelling everywhere, and <see cref="SumByCurrency{T}"/> the one way to
/// total amounts per currency.</summary>
public static class Currencies
{
    /// <summary>A currency code as every record stores and compares it –
    /// trimmed and uppercased so "eur" and "EUR" are one currency –
    /// or null when nothing is stated.</summary>
    public static string? NormalizeCurrency(string? value) =>
        value?.Trim() is { Length: > 0 } trimmed ? trimmed.ToUpperInvariant() : null;

    /// <summary>The amounts among <paramref name="entries"/> totalled per
    /// currency, rounded to two decimals – in first-appearance order.
    /// <paramref name="entries"/> with no amount add nothing.</summary>
    /// <param name="fallbackCurrency">The currency an entry's own is
    /// missing or blank falls back to; "" when that is unstated too,
    /// acting as the one currency when none is stated anywhere.</param>
    public static IReadOnlyDictionary<string, decimal> SumByCurrency<T>(
        IEnumerable<T> entries,
        Func<T, decimal?> amount,
        Func<T, string?> currency,
        string? fallbackCurrency = null)
    {
        // Keys are already normalized to uppercase, so ordinal comparison is enough to keep "eur"
        // and "EUR" together.
        var totals = new OrderedDictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Entries without an amount add no key at all, so a currency seen only on such entries
            // does not appear in the totals.
            if (amount(entry) is not { } value)
            {
                continue;
            }
            // The entry's currency wins, then the fallback; with neither, amounts pool under "" as
            // one currency.
            var name = NormalizeCurrency(currency(entry))
                ?? NormalizeCurrency(fallbackCurrency)
                ?? "";
            // Rounding happens after each addition, so every running total stays at cents.
            totals[name] = Balances.RoundCents(totals.GetValueOrDefault(name) + value);
        }
        return totals;
    }

    /// <inheritdoc cref="SumByCurrency{T}"/>
    public static IReadOnlyDictionary<string, decimal> SumByCurrency(
        IEnumerable<(decimal? Amount, string? Currency)> entries,
        string? fallbackCurrency = null) =>
        SumByCurrency(entries, entry => entry.Amount, entry => entry.Currency, fallbackCurrency);
}
