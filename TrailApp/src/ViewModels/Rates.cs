using System.Globalization;
using Trail.Data;

namespace TrailApp.ViewModels;

/// <summary>
/// The book's exchange rates as the ledger reads and edits them: each rate is what one unit of
/// its currency is worth in the home currency, written "EUR 0.95; USD 0.88".
/// </summary>
public static class Rates
{
    /// <summary>The rates as one line of text, the form <see cref="Parse"/> reads back.</summary>
    public static string Format(IReadOnlyList<ExchangeRate> rates) =>
        string.Join("; ", rates.Select(r => $"{r.Currency} {r.Rate.ToString(CultureInfo.InvariantCulture)}"));

    /// <summary>
    /// The rates typed as "EUR 0.95; USD 0.88" (or one a line); a decimal comma counts as a point,
    /// and a pair that does not read, or a rate that is not above zero, is passed over.
    /// </summary>
    public static IReadOnlyList<ExchangeRate> Parse(string? text)
    {
        var rates = new List<ExchangeRate>();
        foreach (var part in (text ?? "").Split([';', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var bits = part.Split([' ', '\t', '='], StringSplitOptions.RemoveEmptyEntries);
            if (bits.Length != 2) continue;
            if (!decimal.TryParse(bits[1].Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate) || rate <= 0) continue;
            var currency = bits[0].ToUpperInvariant();
            rates.RemoveAll(r => r.Currency == currency);
            rates.Add(new ExchangeRate(currency, rate));
        }
        return rates;
    }

    /// <summary>The rates by currency, the case of the code ignored.</summary>
    public static IReadOnlyDictionary<string, decimal> Table(IReadOnlyList<ExchangeRate> rates)
    {
        var table = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var rate in rates) table[rate.Currency] = rate.Rate;
        return table;
    }

    /// <summary>What one unit of <paramref name="currency"/> is worth in <paramref name="home"/>; 1 for home itself, none without a rate.</summary>
    public static decimal? RateFor(string currency, string home, IReadOnlyDictionary<string, decimal> table) =>
        string.Equals(currency, home, StringComparison.OrdinalIgnoreCase) ? 1m
        : table.TryGetValue(currency, out var rate) ? rate : null;

    /// <summary>The amount in the home currency, to the cent; none where the currency has no rate.</summary>
    public static decimal? ToHome(decimal amount, string currency, string home, IReadOnlyDictionary<string, decimal> table) =>
        RateFor(currency, home, table) is { } rate ? Math.Round(amount * rate, 2, MidpointRounding.AwayFromZero) : null;

    /// <summary>A rate as the screen shows it, with up to six decimals.</summary>
    public static string Display(decimal rate, CultureInfo culture) => rate.ToString("0.######", culture);
}
