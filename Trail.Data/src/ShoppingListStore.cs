/*
 * Turns records of the two shopping families into lists and items, and builds the JSON field
 * values for writing them back. Reading loads both families in one query and skips any row whose
 * JSON does not parse. It drops items without a parseable list id or whose list was not read, and
 * orders lists by display name. Get and Str treat absent and null fields alike, and Str also
 * treats non-strings as missing.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Trail.Engine.Money;

namespace Trail.Data;

/// <summary>
/// The shopping lists and their items: each is a record of the family
/// <c>shoppingList</c> / <c>shoppingItem</c>, with its fields as a JSON object
/// in <see cref="RecordRow.Json"/>.
/// </summary>
public static class ShoppingListStore
{
	public const string Source = "app";
	public const string ListFamily = "shoppingList";
	public const string ItemFamily = "shoppingItem";

	/// <summary>The lists, ordered by name, and every item that belongs to one of them.</summary>
	public static async Task<StoredShoppingLists> ShoppingListsAsync(this TrailDb db, CancellationToken cancel = default)
	{
		var rows = await db.Records.AsNoTracking()
			.Where(r => r.Family == ListFamily || r.Family == ItemFamily)
			.Select(r => new { r.Uid, r.Family, r.Json })
			.ToListAsync(cancel);

		var lists = new List<ShoppingList>();
		var items = new List<ShoppingItem>();
		foreach (var row in rows)
		{
			try
			{
				using var doc = JsonDocument.Parse(row.Json);
				var root = doc.RootElement;
				if (row.Family == ListFamily)
				{
					lists.Add(new ShoppingList
					{
						Id = row.Uid,
						Title = Str(root, "title"),
						Company = Str(root, "company"),
						Note = Str(root, "note"),
					});
					continue;
				}
				// An item with no valid list Guid is skipped. A non-number or out-of-range
				// quantity reads as 1, and smaller values are raised to 1 (for example, -3 becomes
				// 1).
				if (!Guid.TryParse(Str(root, "list"), out var listId)) continue;
				items.Add(new ShoppingItem
				{
					Id = row.Uid,
					List = listId,
					Product = Guid.TryParse(Str(root, "product"), out var product) ? product : null,
					Package = Str(root, "package") is { Length: > 0 } package ? package : null,
					Text = Str(root, "text"),
					Quantity = Get(root, "quantity") is { ValueKind: JsonValueKind.Number } n && n.TryGetInt32(out var q) ? Math.Max(1, q) : 1,
					Note = Str(root, "note"),
					Done = Get(root, "done") is { ValueKind: JsonValueKind.True },
				});
			}
			catch (JsonException) { }
		}
		// An item whose list row is missing or failed to parse is left out of the result.
		var known = lists.Select(l => l.Id).ToHashSet();
		// Names are compared ignoring case, and ties are ordered by Id, so the order is fixed.
		return new(
			[.. lists.OrderBy(l => Name(l), StringComparer.CurrentCultureIgnoreCase).ThenBy(l => l.Id)],
			[.. items.Where(i => known.Contains(i.List))]);
	}

	/// <summary>The name of a list: the title, else the company.</summary>
	public static string Name(ShoppingList list) =>
		list.Title.Length > 0 ? list.Title : list.Company;

	public static Dictionary<string, JsonElement> ListValues(ShoppingList list) => new()
	{
		["title"] = Json(list.Title),
		["company"] = Json(list.Company),
		["note"] = Json(list.Note),
	};

	/// <summary>
	/// Quantity is clamped as on reading, so it reads back unchanged. A null Product or Package is
	/// written as JSON null, which Get reads as missing.
	/// </summary>
	public static Dictionary<string, JsonElement> ItemValues(ShoppingItem item) => new()
	{
		["list"] = Json(item.List.ToString()),
		["product"] = Json(item.Product?.ToString()),
		["package"] = Json(item.Package),
		["text"] = Json(item.Text),
		["quantity"] = Json(Math.Max(1, item.Quantity)),
		["note"] = Json(item.Note),
		["done"] = Json(item.Done),
	};

	public static readonly string[] ListFields = ["title", "company", "note"];
	public static readonly string[] ItemFields = ["list", "product", "package", "text", "quantity", "note", "done"];

	private static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);

	private static JsonElement? Get(JsonElement root, string name) =>
		root.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null) ? v : null;

	/// <summary>
	/// Values are trimmed, so "  Milk " reads as "Milk". A title of only spaces becomes empty, and
	/// Name then falls back to the company.
	/// </summary>
	private static string Str(JsonElement root, string name) =>
		Get(root, name) is { ValueKind: JsonValueKind.String } v ? v.GetString()!.Trim() : "";
}
