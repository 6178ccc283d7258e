namespace TrailApp.ViewModels;

using Trail.Data;
using Trail.Engine;
using Trail.Engine.Money;


/// <summary>One purchase as a flat record for the purchase register, with its display texts pre-formatted. A headline figure whether or not its line-item detail is captured.</summary>
/// <param name="Stored">The purchase itself.</param>
/// <param name="Name">What was bought, or an em dash when not recorded.</param>
/// <param name="Reference">The receipt reference as displayed, or an em dash when none is recorded.</param>
/// <param name="Dates">The date of purchase as displayed.</param>
/// <param name="Amount">The total paid as displayed.</param>
/// <param name="Category">The purchase's own category, or an em dash when uncategorised.</param>
/// <param name="Status">Whether the detail is captured, or only the headline total, as displayed.</param>
/// <param name="Disagrees">Whether the captured items do not add to the total; always false when no detail is captured.</param>
public record PurchaseRow(
    Stored<Purchase> Stored,
    string Name,
    string Reference,
    string Dates,
    string Amount,
    string Category,
    string Status,
    bool Disagrees)
{
    /// <summary>Whether the purchase was a meal grocery order, so the surface can mark it apart from a receipt.</summary>
    public bool IsMealOrder { get; init; }

    /// <summary>The lines a search matched, by name; empty without a search.</summary>
    public string FoundItems { get; init; } = "";

    /// <summary>The first attached document — typically the source receipt — resolved to what a card paints for it, or null when none is attached.</summary>
    public DocumentItem? Document { get; }
        = Stored.Record.DocumentPaths.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p)) is { } first
            ? DocumentItem.Of(first.Trim())
            : null;

    /// <summary>Whether a source receipt is attached, so the surface can show its artifact beside the headline total.</summary>
    public bool HasDocument => Document is not null;
}
