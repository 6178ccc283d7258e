/*
 * Bundles an item with its title, group, optional package and optional price.
 */
namespace Trail.Engine.Money;

public sealed record ShoppingLine(ShoppingItem Item, string Title, ProductPackage? Package, string Group, decimal? Price, string? Currency);
