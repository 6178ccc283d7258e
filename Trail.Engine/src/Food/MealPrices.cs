namespace Trail.Engine.Food;

/// <summary>
/// One rung of a volume-discount ladder: at least <see cref="From"/>
/// meals, the vendor takes <see cref="Percent"/> off.
/// </summary>
public sealed record DiscountRung(decimal From, decimal Percent);

/// <summary>
/// The commercial terms of one supplier as its agreement PDF states them.
/// A term the agreement does not state is null rather than invented.
/// </summary>
public sealed record CompanyTerms
{
    /// <summary>The supplier as the agreement titles it.</summary>
    public required string Title { get; init; }

    /// <summary>
    /// The currency of every amount in the agreement.
    /// </summary>
    public string Currency { get; init; } = "";

    /// <summary>
    /// How the customer settles — <i>invoice</i> or <i>direct bank
    /// transfer</i> as the agreement words it.
    /// </summary>
    public string PaymentMethod { get; init; } = "";

    /// <summary>
    /// When the invoice falls due, as the agreement words it.
    /// </summary>
    public string InvoiceTiming { get; init; } = "";

    /// <summary>
    /// The standard shipping fee; null where the agreement states none.
    /// </summary>
    public decimal? ShippingFee { get; init; }

    /// <summary>
    /// The order value from which the shipping fee is waived;
    /// null where the agreement states no such threshold.
    /// </summary>
    public decimal? FreeShippingFrom { get; init; }

    /// <summary>
    /// The volume ladder; empty where the agreement states none.
    /// </summary>
    public IReadOnlyList<DiscountRung> DiscountTable { get; init; } = [];

    /// <summary>
    /// The agreement's pricing and shipping clauses, each as one line.
    /// </summary>
    public IReadOnlyList<string> Lines { get; init; } = [];

    /// <summary>
    /// Reheating and serving times per meal. Empty where the agreement has
    /// no such annex.
    /// </summary>
    public IReadOnlyList<Reheat> Reheating { get; init; } = [];
}
