using Trail.Engine.Food;

namespace TrailApp.ViewModels;

/// <summary>One order, as the orders are listed.</summary>
public sealed record OrderRow(
    MealOrder Order,
    string Company,
    string Reference,
    string Dates,
    string Total,
    string Chosen,
    bool Delivered)
{
    /// <summary>Whether the order has a reference.</summary>
    public bool HasReference => Reference.Length > 0;
}
