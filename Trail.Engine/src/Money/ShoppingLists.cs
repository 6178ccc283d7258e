/*
 * Lines resolves each item of one list to its product, package and the newest offer from the
 * list's company, then prices and sorts them. Its output feeds Estimate, which sums the undone
 * priced lines per currency, and ToPurchase, which turns the done lines into a receipt draft
 * through the same OfferOf lookup. Bought runs the other way, matching a saved purchase back to
 * the undone items of every list kept for that seller.
 */
using Trail.Engine.Plan;

namespace Trail.Engine.Money;

/// <summary>
/// Pure rules for shopping lists
/// </summary>
public static class ShoppingLists
{
    /// <summary>
    /// Lines of a list — the product offered in the list's own shop
    /// </summary>
    public static IReadOnlyList<ShoppingLine> Lines(ShoppingList list, IEnumerable<ShoppingItem> items, IReadOnlyList<Product> products, IReadOnlyList<ProductOffer> offers)
    {
        var lines = new List<ShoppingLine>();

        foreach (var item in items.Where(i => i.List == list.Id))
        {
            // An item whose product id matches no product falls back to its free text, and is
            // dropped below when that text is blank.
            var product = item.Product is { } id ? products.FirstOrDefault(p => p.Id == id) : null;
            if (product is null && item.Text.Trim().Length == 0) continue;

            // A package the item does not name is still inferred when the product has exactly one,
            // otherwise the line stays without a package and so without a price.
            var package = product is null ? null : product.Packages.FirstOrDefault(p => p.Id == item.Package) ?? (product.Packages.Count == 1 ? product.Packages[0] : null);
            var offer = product is null || package is null ? null : OfferOf(list.Company, product.Id, package.Id, offers);

            // A quantity below one counts as one: price 2.50 with quantity 0 gives 2.50, with
            // quantity 3 gives 7.50.
            decimal? total = offer?.Price is { } price ? price * Math.Max(1, item.Quantity) : null;
            lines.Add(new ShoppingLine(item, product?.Title ?? item.Text.Trim(), package, product?.Group.Trim() ?? "", total, offer?.Currency));
        }

        var result = new List<ShoppingLine>();
        // Undone lines come before done ones, grouped before ungrouped, then by group and title
        // ignoring case; the item id breaks remaining ties so the order is stable.
        result.AddRange(lines.OrderBy(l => l.Item.Done).ThenBy(l => l.Group.Length == 0).ThenBy(l => l.Group, StringComparer.CurrentCultureIgnoreCase).ThenBy(l => l.Title, StringComparer.CurrentCultureIgnoreCase).ThenBy(l => l.Item.Id));
        return result;
    }

    /// <summary>
    /// The latest price of one package from one company
    /// </summary>
    public static ProductOffer? OfferOf(string company, Guid product, string package, IEnumerable<ProductOffer> offers)
        => string.IsNullOrWhiteSpace(company) ? null : offers.Where(o => o.Product == product && o.Package == package && string.Equals(o.Company.Trim(), company.Trim(), StringComparison.CurrentCultureIgnoreCase)).OrderByDescending(o => o.Seen ?? "", StringComparer.Ordinal).FirstOrDefault();

    /// <summary>
    /// The estimate of the lines still to buy, per currency, and how many of them are unpriced
    /// </summary>
    public static (IReadOnlyList<(string Currency, decimal Estimate)> Totals, int Unpriced) Estimate(IEnumerable<ShoppingLine> lines, string home)
    {
        List<ShoppingLine> chosen = [.. lines.Where(l => !l.Item.Done)];
        // A line without a currency is counted under home, and grouping ignores case, so "eur" and
        // "EUR" share one total.
        List<(string Currency, decimal Estimate)> totals = [.. chosen.Where(l => l.Price.HasValue).GroupBy(l => l.Currency ?? home, StringComparer.OrdinalIgnoreCase).Select(g => (g.Key, Total: g.Sum(l => l.Price!.Value))).OrderBy(t => t.Key, StringComparer.Ordinal)];
        return (totals, chosen.Count(l => !l.Price.HasValue));
    }

    /// <summary>
    /// The receipt that would become from a trip to the shop
    /// </summary>
    public static ReceiptDraft? ToPurchase(ShoppingList list, IReadOnlyList<ShoppingLine> lines, IEnumerable<ProductOffer> offers, string today, string home)
    {
        List<ShoppingLine> bought = [.. lines.Where(l => l.Item.Done)];
        if (bought.Count == 0) return null;

        // The offers are materialised once, since OfferOf walks them again for each bought line.
        var pool = offers.ToList();
        List<ExpenseLine> items = [];

        foreach (var line in bought)
        {
            var offer = line.Item.Product is { } id && line.Package is { } package ? OfferOf(list.Company, id, package.Id, pool) : null;
            // The product is only carried onto the expense line when a package is known, which
            // keeps Holds able to match it later.
            items.Add(new ExpenseLine { Name = offer?.ArticleName is { Length: > 0 } name ? name : line.Title, Quantity = Math.Max(1, line.Item.Quantity), Price = offer?.Price, Note = line.Item.Note.Trim().Length > 0 ? line.Item.Note.Trim() : null, Product = line.Package is null ? null : line.Item.Product, Package = line.Package?.Id });
        }

        // The receipt takes the first currency any bought line has, or home; lines in other
        // currencies are not split out.
        var currency = bought.Select(l => l.Currency).FirstOrDefault(c => c is not null) ?? home;
        return new ReceiptDraft { Seller = list.Company.Trim(), Date = today, Delivered = true, Currency = currency, Items = items, AddsUp = true };
    }

    /// <summary>
    /// The items a saved purchase answers
    /// </summary>
    /// <remarks>
    /// Only for a list in the purchase's own shop, and only once — a line
    /// already ticked stays ticked.
    /// </remarks>
    public static IReadOnlyList<ShoppingItem> Bought(IEnumerable<ShoppingList> lists, IEnumerable<ShoppingItem> items, string seller, IEnumerable<ExpenseLine> purchase)
    {
        if (string.IsNullOrWhiteSpace(seller)) return [];
        // Shops match by trimmed name ignoring case, as in OfferOf.
        var ids = lists.Where(l => string.Equals(l.Company.Trim(), seller.Trim(), StringComparison.CurrentCultureIgnoreCase)).Select(l => l.Id).ToHashSet();
        if (ids.Count == 0) return [];

        var lines = purchase.ToList();
        // Leaving out items already done is what makes a purchase tick an item only once.
        return new List<ShoppingItem>(items.Where(i => !i.Done && ids.Contains(i.List) && lines.Any(l => Holds(l, i))));
    }

    private static bool Holds(ExpenseLine line, ShoppingItem item)
    {
        if (item.Product is not { } product) return item.Text.Trim().Length > 0 && string.Equals(line.Name.Trim(), item.Text.Trim(), StringComparison.CurrentCultureIgnoreCase);
        // A package only rules out a match when both the item and the purchase line name one and
        // they differ.
        return line.Product == product && (item.Package is null || line.Package is null || line.Package == item.Package);
    }
}
