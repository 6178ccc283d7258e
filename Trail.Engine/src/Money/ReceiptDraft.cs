/*
 * Immutable record of one receipt's fields; strings and Items default to empty, so only Total and
 * Discount can be null.
 */
namespace Trail.Engine.Money;

public sealed record ReceiptDraft
{
    public string Seller { get; init; } = "";
    public string Date { get; init; } = "";
    public bool Delivered { get; init; }
    public string Reference { get; init; } = "";
    public decimal? Total { get; init; }
    /// <summary>
    /// Stays "CHF" unless an initializer sets it.
    /// </summary>
    public string Currency { get; init; } = "CHF";
    public decimal? Discount { get; init; }
    public IReadOnlyList<ExpenseLine> Items { get; init; } = [];
    public bool AddsUp { get; init; }
}
