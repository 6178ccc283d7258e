namespace Trail.Engine.Food;

/// <summary>
/// Swedish vocabulary of the restaurant outlets' order/supplier PDFs, used by the structured PDF
/// analyser as its locale dialect.
/// </summary>
public sealed record FoodDocumentWords
{
    /// <summary>
    /// Every word is required, so a dialect can't be built with a label missing.
    /// </summary>
    public required string Invoice { get; init; }
    public required string DeliveryNote { get; init; }
    public required string Ordered { get; init; }
    public required string Expected { get; init; }
    public required string Arrived { get; init; }
    public required string Discount { get; init; }
    public required string Shipping { get; init; }
    public required string Vat { get; init; }
    public required string Dish { get; init; }
    /// <summary>
    /// The quantity column's header word ("Antal").
    /// </summary>
    public required string Quantity { get; init; }
    public required string UnitPrice { get; init; }
    public required string LineTotal { get; init; }
    public required string Total { get; init; }
    public required string Portions { get; init; }
    public required string WhoOrdered { get; init; }
    public required string SettledOrders { get; init; }
    public required string Unknown { get; init; }

    /// <summary>
    /// Money and Count both take a decimal, so one value can be rendered either as a price or as a
    /// quantity. Which one applies depends on the column the value comes from.
    /// </summary>
    public required Func<decimal, string> Money { get; init; }
    public required Func<decimal, string> Count { get; init; }
    /// <summary>
    /// Date maps a string to a string, so it takes date text that is already extracted rather than
    /// a DateTime.
    /// </summary>
    public required Func<string, string> Date { get; init; }
}
