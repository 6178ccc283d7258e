namespace Trail.Engine.Money;

/// <summary>The unit a package's size is written in (see <see cref="Products.UnitCode"/>).</summary>
public enum ProductUnit { Gram, Kilogram, Millilitre, Centilitre, Litre, Piece }

/// <summary>What a unit measures; different measures never combine.</summary>
public enum ProductMeasure { Weight, Volume, Pieces }

/// <summary>
/// Where a purchase stands, as written. Same order as <see cref="ExpenseVocabulary.PurchaseStatuses"/>,
/// which <see cref="ExpenseVocabulary.Id(PurchaseStatus)"/> indexes; the first is the default.
/// </summary>
public enum PurchaseStatus { Ordered, Delivered, Returned, Cancelled }

/// <summary>The status a purchase is shown at (<see cref="Purchases.StatusOf(Purchase)"/>): the written
/// one, or what its deliveries cover.</summary>
public enum PurchaseShownStatus { Ordered, Partial, Delivered, Returned, Cancelled }

/// <summary>How far an order is delivered (<see cref="Fulfilment.FulfilmentOf"/>).</summary>
public enum FulfilmentState { None, Some, All }

/// <summary>Where a bill stands. Same order as <see cref="ExpenseVocabulary.BillStatuses"/>.</summary>
public enum BillStatus { Open, Due, Overdue, Paid, Cancelled }

/// <summary>How often a recurring cost falls due. Same order as <see cref="ExpenseVocabulary.RecurringCadences"/>.</summary>
public enum RecurringCadence { Weekly, Monthly, Quarterly, Semiannual, Annual, Once }

/// <summary>A recurring cost's lifecycle. Same order as <see cref="ExpenseVocabulary.RecurringStatuses"/>.</summary>
public enum RecurringStatus { Active, Paused, Ended }

/// <summary>One line of a product's price history (<see cref="PriceHistory.Of"/>): what was paid for it,
/// where and when, and per unit of its measure.</summary>
public sealed record PriceEntry
{
    public Guid Purchase { get; init; }
    public string? Day { get; init; }
    public string Company { get; init; } = "";
    public string ItemName { get; init; } = "";
    public ProductPackage? Package { get; init; }
    public int Quantity { get; init; } = 1;
    public (decimal Amount, decimal Per, ProductUnit Unit)? Weighed { get; init; }
    public decimal? Price { get; init; }
    public decimal? Discount { get; init; }
    /// <summary>The order's discount over the whole purchase, in percent.</summary>
    public decimal? OrderDiscount { get; init; }
    public decimal? Paid { get; init; }
    public decimal? PerUnit { get; init; }
    public decimal? Spent { get; init; }
    public string Currency { get; init; } = "";
    public PriceDoubt? Doubt { get; init; }
}
