namespace Trail.Engine.Travel.Costs;

/// <summary>
/// Pure helpers over the additive <see cref="ITripCostLine.Variants"/> seam.
/// The ONE canonical chosen-or-optional-mass discipline every
/// consumer (ledger, comparison async/hover, cost chart/SVG, currency
/// convert-back, trip medium, settlement consumer) routes through: anchored
/// manual lines (no variants) keep EXACT legacy <c>Cost ?? 0</c> / chart
/// <c>EstimateWeight</c> semantics, and only the estimate fork changes shape
/// (optional until chosen, chosen counts like any other line).
/// </summary>
public static class LineVariants
{
    /// <summary>The currently-chosen variant, or <c>null</c> (anchored / none chosen).</summary>
    public static TripVariant? Chosen(ITripCostLine line)
        => line.Variants.FirstOrDefault(v => v.Chosen);

    /// <summary>True when the line carries a price fork (≥1 variant, chosen or not).</summary>
    public static bool HasVariants(ITripCostLine line)
        => line.Variants.Count > 0;

    /// <summary>
    /// The ONE optional-mass discipline: an optional estimate
    /// fork with no chosen variant contributes NOTHING to any figure or mass
    /// (ledger / conversion / settlement / trip-medium totals); once a variant
    /// is chosen it counts like any other line. Required lines and unforked
    /// anchored lines always count.
    /// </summary>
    public static bool CountsInPlan(ITripCostLine line)
        => !line.Optional || line.Chosen;

    /// <summary>
    /// The figure a line actually carries for display/conversion: the chosen variant's
    /// cost, else the first variant's, or the line's own <c>Cost</c> when it has no
    /// variants. The assumed flag is false for a variant-less line and for a line whose
    /// variant was chosen; it is true only when the first variant stands in because
    /// none is chosen.
    /// </summary>
    public static LineFigure Figure(ITripCostLine line)
    {
        // A line with no variants carries its own Cost, which may be null, along with its currency
        // and unit, and has no variant attached.
        if (line.Variants.Count == 0) return new LineFigure(line.Cost, line.Currency, line.CostUnit, null, Assumed: false);
        // If more than one variant is flagged Chosen, the earliest in list order wins, the same
        // rule Chosen() applies.
        var chosen = line.Variants.FirstOrDefault(v => v.Chosen);
        // Indexing Variants[0] cannot fail here because the early return has already handled an
        // empty list.
        var v0 = chosen ?? line.Variants[0];
        // A variant without its own currency inherits the line's currency. The unit always comes
        // from the variant, even when the line's Cost is used nowhere.
        return new LineFigure(v0.Cost, v0.Currency ?? line.Currency, v0.CostUnit, v0, Assumed: chosen is null);
    }
}
