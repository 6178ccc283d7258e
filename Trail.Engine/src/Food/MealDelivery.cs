namespace Trail.Engine.Food;

/// <summary>
/// A delivery of meals from one vendor, parsed from a stored source
/// document — a vendor's menu or receipt PDF.
/// Everything here is data <i>as printed on the source</i>; nothing is
/// inferred or rounded. A field the source does not state is left empty
/// rather than guessed.
/// </summary>
public sealed record MealDelivery
{
    /// <summary>
    /// Repository-relative path of the source PDF, so a reading can always
    /// be checked against what it came from.
    /// </summary>
    public string Path { get; init; } = "";

    /// <summary>The vendor name as printed in the source heading.</summary>
    public required string Title { get; init; }

    /// <summary>
    /// The delivery date, verbatim as printed — e.g. 2026-06-05. Empty
    /// when the source does not state it.
    /// </summary>
    public string DeliveryDate { get; init; } = "";

    /// <summary>
    /// The order titles the source names the delivery by. Empty where
    /// absent.
    /// </summary>
    public IReadOnlyList<string> OrderTitles { get; init; } = [];

    /// <summary>
    /// The rows as printed, in source order, duplicates kept. A source may
    /// name the same meal twice, so they are not merged.
    /// </summary>
    public IReadOnlyList<DeliveryItem> Items { get; init; } = [];

    /// <summary>
    /// ISO timestamp of when the record was produced.
    /// </summary>
    public string Created { get; init; } = "";
}

/// <summary>
/// One printed row: a meal name and the quantity the source gives it.
/// </summary>
public sealed record DeliveryItem(
    string MealTitle,
    decimal Quantity);
