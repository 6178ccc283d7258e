namespace Trail.Engine.Food
{
    /// <summary>What the filter dialog hands back. Blank/false means "no filter on that axis".</summary>
    public sealed record OrderFilter(
        string Search = "",          // substring, any word: loc · mar · ord · dept · notes
        string Company = "",
        string Year = "",
        bool Undelivered = false,    // something’s still owed (qty > delivered)
        OrderSort Sort = OrderSort.OrderDate,
        bool Descending = true);

    /// <summary>Terms carried with an order: its currency and any shipping or discount amount.
    /// Null Shipping/Discount mean "nothing withheld".</summary>
    public sealed record OrderTerms(string Currency, decimal? Shipping, decimal? Discount);

    /// <summary>One line as it is sent: the menu display name (possibly renamed by the admin) and how much.</summary>
    public sealed record OrderDish(string MealTitle, decimal Quantity, decimal? UnitPrice, decimal? Discount, decimal? LineTotal);
}
