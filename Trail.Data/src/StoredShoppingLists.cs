using Trail.Engine.Money;

namespace Trail.Data;

/// <summary>The shopping section: the lists and every item on them.</summary>
public sealed record StoredShoppingLists(IReadOnlyList<ShoppingList> Lists, IReadOnlyList<ShoppingItem> Items)
{
	/// <summary>
	/// One shared instance, used in place of a read that returned nothing.
	/// </summary>
	public static readonly StoredShoppingLists Empty = new([], []);
}
