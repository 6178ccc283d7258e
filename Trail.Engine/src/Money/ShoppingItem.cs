/*
 * Immutable record for one shopping list entry; Product and Package are nullable, Text and Note
 * default to empty, Quantity to one.
 */
using System;

namespace Trail.Engine.Money;

public sealed record ShoppingItem {
    public Guid Id { get; init; }
    public Guid List { get; init; }
    public Guid? Product { get; init; }
    public string? Package { get; init; }
    public string Text { get; init; } = "";
    public int Quantity { get; init; } = 1;
    public string Note { get; init; } = "";
    public bool Done { get; init; }
}
