using Trail.Engine.Ledger;

namespace Trail.Engine.Money;

/// <summary>
/// Pure line and receipt arithmetic
/// </summary>
public static class Totals
{
    /// <summary>
    /// The total one line adds — gross, before any allowance
    /// </summary>
    /// <remarks>
    /// One portion times how many — except a weighed one, whose price is
    /// per unit: its total is the price times the amount, whatever the
    /// package weighs.
    /// </remarks>
    public static decimal? LineTotal(IPricedLine line)
    {
        if (line.Price is not { } unit) return null;
        // The discount is clamped to 0 through 100 percent, so a bad value never raises the price
        // or makes it negative.
        var percent = Math.Min(100, Math.Max(0, line.Discount ?? 0));

        if (line is ExpenseLine { } receiptLine && Products.Weighed(receiptLine) is { } weighed)
        {
            // A weighed line is priced per unit of measure: a price of 12 per 1 with an amount of
            // 0.75 gives 9, before rounding.
            var total = unit * weighed.Amount / weighed.Per * (1 - percent / 100);
            // Weighed totals are rounded to the nearest 0.05, halves away from zero, so 9.024
            // becomes 9.00 and 9.025 becomes 9.05.
            return Math.Round(total * 20, MidpointRounding.AwayFromZero) / 20;
        }

        // Other lines are left unrounded here; rounding to cents happens once on the subtotal.
        return unit * Math.Max(1, line.Quantity) * (1 - percent / 100);
    }

    /// <summary>
    /// What the lines add up to — before discount and shipping
    /// </summary>
    public static decimal? LinesSubtotal(IEnumerable<IPricedLine> lines)
    {
        var totals = lines.Select(LineTotal).Where(value => value is not null).Select(value => value!.Value).ToList();
        // Unpriced lines are ignored; with none priced the subtotal is null rather than zero.
        return totals.Count == 0 ? null : Balances.RoundCents(totals.Sum());
    }

    /// <summary>
    /// What is paid, from the subtotal, the discount and the shipping
    /// </summary>
    public static decimal? AdjustedTotal(decimal? subtotal, decimal? discount, decimal? shipping)
        => subtotal is not { } value ? null : Balances.RoundCents(value - (discount ?? 0) + (shipping ?? 0));

    /// <summary>
    /// Whether the stated total disagrees with what the lines add up to
    /// </summary>
    public static bool StatedDisagreesWithComputed(decimal? stated, decimal? computed)
        => computed is { } value && stated is { } claimed && Math.Abs(value - claimed) > 0.005m;

    /// <summary>
    /// The tax that is in the gross amount, for a gross-priced receipt
    /// </summary>
    public static decimal? IncludedVatOf(decimal? gross, decimal? vatRate, decimal? vatAmount)
    {
        if (vatAmount is { } stated) return Balances.RoundCents(stated);
        // The tax is backed out of a gross amount: 119 at a rate of 19 gives 119 − 119 / 1.19 =
        // 19.00; a stated amount always wins over the rate.
        return vatRate is { } rate && rate > 0 && gross is { } amount ? Balances.RoundCents(amount - amount / (1 + rate / 100)) : null;
    }
}
