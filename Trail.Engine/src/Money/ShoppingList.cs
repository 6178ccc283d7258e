/*
 * Immutable list record whose Title, Company and Note default to empty strings.
 */
using System;

namespace Trail.Engine.Money;

public sealed record ShoppingList {
    public Guid Id { get; init; }
    public string Title { get; init; } = "";
    public string Company { get; init; } = "";
    public string Note { get; init; } = "";
}
