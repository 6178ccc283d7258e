using Trail.Engine.Text;

namespace Trail.Engine.Money;

/// <summary>
/// The search over bills and purchases: every word of the search (case and composition folded) must occur in
/// what a record says. An empty search finds every record and marks no line.
/// </summary>
public static class MoneySearch
{
    /// <summary>Whether the bill's titles, company, area, category or reference say every word of <paramref name="search"/>.</summary>
    public static bool Matches(Bill bill, string search) =>
        Says([bill.Title, bill.CompanyTitle, bill.AreaTitle, bill.Category, bill.Reference, bill.RecurringTitle, bill.PurchaseTitle], search);

    /// <summary>Whether the purchase's own fields say every word of <paramref name="search"/>, or one of its lines does
    /// (<see cref="MatchingItems"/>).</summary>
    public static bool Matches(Purchase purchase, string search, Func<Guid, string?> productTitle) =>
        Says([purchase.Title, purchase.Reference, purchase.CompanyTitle, purchase.AreaTitle, purchase.ProjectTitle,
                purchase.Category, purchase.BillTitle], search)
        || MatchingItems(purchase, search, productTitle).Count > 0;

    /// <summary>The lines whose name, note or product title say every word of <paramref name="search"/>; none for an empty search.</summary>
    public static IReadOnlyList<ExpenseLine> MatchingItems(Purchase purchase, string search, Func<Guid, string?> productTitle) =>
        WordsOf(search).Length == 0 ? []
            : [.. purchase.Items.Where(item => Says([item.Name, item.Note, item.Product is { } id ? productTitle(id) : null], search))];

    private static bool Says(IEnumerable<string?> fields, string search)
    {
        var words = WordsOf(search);
        if (words.Length == 0) return true;
        var text = string.Join(" ", fields.Where(f => !string.IsNullOrEmpty(f)).Select(f => f!.Fold()));
        return words.All(word => text.Contains(word, StringComparison.Ordinal));
    }

    private static string[] WordsOf(string search) =>
        search.Fold().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
}
