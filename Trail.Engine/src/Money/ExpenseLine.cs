namespace Trail.Engine.Money;

/// <summary>
/// One expense line: its name, price, units and discount, with an optional note,
/// product, package and an amount per unit.
/// </summary>
public sealed record ExpenseLine : IPricedLine
{
    /// <summary>
    /// Defaults to empty rather than null, so a line created without a name still carries a string.
    /// </summary>
    public string Name { get; init; } = "";

    public decimal? Price { get; init; }

    /// <summary>
    /// Defaults to one unit when it is not set.
    /// </summary>
    public int Quantity { get; init; } = 1;

    public decimal? Discount { get; init; }

    public string? Note { get; init; }

    public Guid? Product { get; init; }

    public string? Package { get; init; }

    public decimal? Amount { get; init; }

    public string? AmountUnit { get; init; }

    public decimal? Per { get; init; }
}
