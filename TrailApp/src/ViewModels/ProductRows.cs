using TrailApp.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;
using Trail.Engine.Money;

namespace TrailApp.ViewModels;

/// <summary>One sighting in a product's price history: the entry and the texts shown for it.</summary>
public sealed record PriceEntryRow(PriceEntry Entry, string Day, string Seller, string What,
    string Price, string PerUnit, string Doubt)
{
    public bool IsDoubtful => Doubt.Length > 0;

    /// <summary>What the package was, followed by the line's own name when it has one.</summary>
    public string Detail => Entry.ItemName.Length > 0 ? What + " · " + Entry.ItemName : What;

    /// <summary>
    /// Builds the display texts for one entry; each missing part gets a placeholder or empty text,
    /// never null.
    /// </summary>
    public static PriceEntryRow Of(PriceEntry entry)
    {
        string what;
        if (entry.Package is { } package) what = ProductWords.Package(package);
        else what = Loc.T("product.historyNoPackage");
        // A weighed line replaces the package text entirely, and the quantity prefix is never
        // applied to it.
        if (entry.Weighed is { } weighed) what = ProductWords.Weight(weighed, entry.Price, entry.Currency);
        else if (entry.Quantity > 1) what = entry.Quantity.ToString(Loc.Culture) + " × " + what;

        List<string> offers = [];
        if (entry.Discount is { } shelf) offers.Add(Loc.T("product.historyOffAktion", shelf.ToString("0.##", Loc.Culture)));
        if (entry.OrderDiscount is { } order) offers.Add(Loc.T("product.historyOffOrder", order.ToString("0.#", Loc.Culture)));

        // For weighed lines the spent amount stands as the cost only without discounts; with
        // discounts it is left to the weighed-discount text below.
        string costOne = entry.Weighed is null ? (entry.Price is { } price ? Formats.Money(price, entry.Currency) : null)
            : entry.Spent is { } spentOne && offers.Count == 0 ? Formats.Money(spentOne, entry.Currency)
            : null;
        // Empty rather than the no-price text when a price exists but a weighed line shows no
        // single cost, so nothing misleading appears.
        costOne ??= entry.Price is null ? Loc.T("product.historyNoPrice") : "";

        string cost = costOne;
        // The discount text needs the paid amount; without it the row shows the plain cost even
        // when discounts were recorded.
        if (offers.Count > 0 && entry.Paid is { } paid)
        {
            // Non-weighed lines show paid, the discounts and the undiscounted cost; weighed lines
            // with a spent amount show that amount and the discounts only.
            string offer = entry.Weighed is null || entry.Spent is not { } spent
                ? Loc.T("product.historyOff", Formats.Money(paid, entry.Currency), string.Join(" " + Loc.T("product.historyOffAnd") + " ", offers), costOne)
                : Loc.T("product.historyWeighedOff", Formats.Money(spent, entry.Currency), string.Join(" " + Loc.T("product.historyOffAnd") + " ", offers));
            cost = offer;
        }

        // Missing day or seller fall back to localized placeholders; the per-unit text stays empty
        // unless both a per-unit value and a package to count it against exist.
        return new PriceEntryRow(entry,
            entry.Day is { } day ? Formats.Date(day) : Loc.T("product.historyNoDay"),
            entry.Company.Length > 0 ? entry.Company : Loc.T("product.historyNoSeller"),
            what, cost,
            entry.PerUnit is { } per && PerUnitPackage(entry) is { } pack ? ProductWords.PerUnit(per, pack, entry.Currency) : "",
            entry.Doubt is { } doubt ? Loc.T($"priceDoubt.{doubt}") : "");
    }

    /// <summary>What a per-unit number is counted against for this line — one of the weighed unit, or else the
    /// line's package.</summary>
    private static ProductPackage? PerUnitPackage(PriceEntry entry) => entry.Weighed is { } weighed
        ? new ProductPackage("", 1, 1m, weighed.Item3, "")
        : entry.Package;
}

/// <summary>One line of the price chart: its colour key and a value per day.</summary>
public sealed record PriceChartLine(string ColorKey, IReadOnlyList<(DateOnly Date, double Value)> Points);

/// <summary>One product in the product list, with its packages, cheapest price and sellers as text.</summary>
public sealed record ProductRow(Product Product, string Title, string Packages, string Cheapest, string Sellers);

/// <summary>One section of the product list: a heading and its rows.</summary>
public sealed record ProductSection(string Heading, IReadOnlyList<ProductRow> Rows);

/// <summary>One line of a money entry as a package row: whether it is chosen, its title, and the columns that
/// make up its package.</summary>
public sealed partial class ProductBatchRow : ObservableObject
{
    [ObservableProperty] public partial bool IsChosen { get; set; }
    [ObservableProperty] public partial string Title { get; set; } = "";
    [ObservableProperty] public partial string CountText { get; set; } = "1";
    [ObservableProperty] public partial string SizeText { get; set; } = "";
    [ObservableProperty] public partial Choice<ProductUnit> Unit { get; set; } = ProductWords.Units[0];

    [NotAnEdit]
    public required MoneyLineViewModel Item { get; init; }
    [NotAnEdit]
    public string Detail { get; init; } = "";

    /// <summary>The package of this row's columns, or nothing while the count or the size is missing or not
    /// above zero.</summary>
    public ProductPackage? AsPackage() => int.TryParse(CountText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var count) && count >= 1
        && PostingSheetViewModel.ParseAmount(SizeText) is { } size && size > 0
        ? new ProductPackage("", count, size, Unit.Value, "")
        : null;
}
