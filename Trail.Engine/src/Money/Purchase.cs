using System.Text.Json.Serialization;

namespace Trail.Engine.Money;

/// <summary>
/// A purchase from a supplier, read from <c>selvorio.purchase</c>.
/// </summary>
public sealed record Purchase
{
    /// <summary>
    /// Missing text fields read as empty strings, never null. Only the nullable properties tell an
    /// absent value apart.
    /// </summary>
    public string Title { get; init; } = "";

    /// <summary>The order number printed on the paper.</summary>
    public string Reference { get; init; } = "";

    public string CompanyTitle { get; init; } = "";

    public string AreaTitle { get; init; } = "";

    /// <summary>The project the goods were bought for, when there is
    /// one.</summary>
    public string? ProjectTitle { get; init; }

    public string Category { get; init; } = "";

    /// <summary>
    /// When the record has no status, this keeps the enum's zero member, Unknown, and the read does
    /// not fail.
    /// </summary>
    public PurchaseStatus Status { get; init; }

    /// <summary>When the order was placed.</summary>
    public string? Date { get; init; }

    /// <summary>When the goods arrived.</summary>
    public string? DeliveryDate { get; init; }

    /// <summary>What was paid. Null is not zero.</summary>
    public decimal? Amount { get; init; }

    public string? Currency { get; init; }

    public decimal? Discount { get; init; }

    public decimal? Shipping { get; init; }

    /// <summary>
    /// This is kept apart from VatAmount, and nothing here derives one from the other, so either
    /// may be null on its own.
    /// </summary>
    public decimal? VatRate { get; init; }

    public decimal? VatAmount { get; init; }

    /// <summary>The lines of the purchase, in the order of the paper.</summary>
    public IReadOnlyList<ExpenseLine> Items { get; init; } = [];

    /// <summary>The deliveries the purchase arrived in.</summary>
    public IReadOnlyList<PurchaseDelivery> Deliveries { get; init; } = [];

    /// <summary>The purchase's documents, as paths relative to the store
    /// root.</summary>
    public IReadOnlyList<string> DocumentPaths { get; init; } = [];

    public string? BillTitle { get; init; }

    /// <summary>
    /// Every purchase record of the folder's <c>selvorio</c>/<c>purchase</c>
    /// family.
    /// </summary>
    public static IReadOnlyList<Purchase> From(Seed.SeedFolder folder) =>
        [..folder.Family("selvorio", "purchase").Select(entry =>
            System.Text.Json.JsonSerializer.Deserialize<Purchase>(entry.Record, Seed.SeedFolder.Json) ??
            throw new Seed.SeedException(entry.Path + ": purchase record is empty."))];
}

/// <summary>Where a purchase stands.</summary>
public enum PurchaseStatus
{
    /// <summary>
    /// As the first member, this is the default for any purchase whose status is missing.
    /// </summary>
    Unknown,

    /// <summary>Shipped and invoiced.</summary>
    Billed,
}

/// <summary>One line of a delivery: what arrived and how many.</summary>
public sealed record DeliveredLine(string Name, int Quantity = 1);

/// <summary>What arrived together on one date.</summary>
public sealed record PurchaseDelivery
{
    /// <summary>
    /// This is empty when the delivery record carries no date.
    /// </summary>
    public string Date { get; init; } = "";

    public IReadOnlyList<DeliveredLine> Items { get; init; } = [];

    public string? Note { get; init; }
}

public sealed record PurchaseFilenameParts(string Date, string Reference);
