namespace Trail.Engine.Money;

/// <summary>
/// A priced line of money: a purchase price, a number of units and a discount.
/// </summary>
public interface IPricedLine
{
    /// <summary>The purchase price: the amount the line's item units cost.</summary>
    decimal? Price { get; }

    /// <summary>The number of the item's units the line counts.</summary>
    int Quantity { get; }

    /// <summary>A discount subtracted from the line's total.</summary>
    decimal? Discount { get; }
}

/// <summary>A priced line with no text of its own.</summary>
public sealed record PricedLine(decimal? Price, int Quantity = 1, decimal? Discount = null) : IPricedLine;
