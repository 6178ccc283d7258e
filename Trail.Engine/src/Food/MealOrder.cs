/*
 * Models a food order as immutable records: MealOrder carries order-level amounts and dates plus a
 * list of OrderSelection, each tying a person title to that person's OrderLine items. Amounts are
 * nullable decimals, which keeps an unknown amount apart from zero.
 */
using System.Collections.Generic;

namespace Trail.Engine.Food;

public sealed record OrderLine(string? MealTitle, decimal? Price, decimal? Quantity, decimal? Discount);
public sealed record OrderSelection(string PersonTitle, IReadOnlyList<OrderLine> Lines);

public sealed record MealOrder
{
    public string Path { get; init; } = "";
    public required string Title { get; init; }
    public string? Number { get; init; }
    public string? CompanyTitle { get; init; }
    public string? OrderDate { get; init; }
    public string? DeliveryDate { get; init; }
    public decimal? Price { get; init; }
    public string? PriceCurrency { get; init; }
    public decimal? Discount { get; init; }
    public decimal? Shipping { get; init; }
    public decimal? VatRate { get; init; }
    public decimal? VatAmount { get; init; }
    /// <summary>
    /// Starts empty, and record equality compares this list by reference, not by contents.
    /// </summary>
    public IReadOnlyList<OrderSelection> Selections { get; init; } = [];
    public string? Created { get; init; }
    public string? Modified { get; init; }
}
