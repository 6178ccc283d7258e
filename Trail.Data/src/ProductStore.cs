/*
 * Reads and writes product and offer records whose JSON payloads are parsed leniently.
 * ProductsAsync fetches both families in one query, sends each row to the product or offer branch
 * by family, and skips rows that fail to parse, lack a title, or lack a valid product id.
 * ProductValues and OfferValues build the reverse mapping, using the same property names that Str,
 * Get and Packages look up.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Trail.Engine.Money;

namespace Trail.Data;

/// <summary>Products and per-company offers, held as records of the families <c>product</c> and
/// <c>productOffer</c>.</summary>
public static class ProductStore
{
    public const string Source = "app";
    public const string ProductFamily = "product";
    public const string OfferFamily = "productOffer";

    /// <summary>Every product with its packages, and every offer whose product still exists.</summary>
    public static async Task<StoredProducts> ProductsAsync(this TrailDb db, CancellationToken cancel = default)
    {
        // Only the id, family and JSON text are fetched, with no change tracking, because the rows
        // are only read.
        var rows = await db.Records.AsNoTracking()
            .Where(r => r.Family == ProductFamily || r.Family == OfferFamily)
            .Select(r => new { r.Uid, r.Family, r.Json })
            .ToListAsync(cancel);

        var products = new List<Product>();
        var offers = new List<ProductOffer>();
        foreach (var row in rows)
        {
            try
            {
                // Malformed JSON throws JsonException here and is caught below, so one bad row
                // doesn't abort the whole load.
                using var document = JsonDocument.Parse(row.Json);
                var root = document.RootElement;
                if (row.Family == ProductFamily)
                {
                    var title = Str(root, "title");
                    if (title.Length == 0) continue;               // a product without a title is skipped
                    products.Add(new Product
                    {
                        Id = row.Uid, Title = title,
                        Group = Str(root, "group"),
                        Category = Str(root, "category") is { Length: > 0 } category ? category : null,
                        AreaTitle = Str(root, "areaTitle") is { Length: > 0 } areaTitle ? areaTitle : null,
                        Packages = Packages(root), Note = Str(root, "note"),
                        Retired = Get(root, "retired") is { ValueKind: JsonValueKind.True },
                    });
                }
                else if (Guid.TryParse(Str(root, ProductFamily), out var product))
                {
                    // A price is kept only when it is a JSON number that fits a decimal, so a
                    // string price such as "1.50" becomes null.
                    offers.Add(new ProductOffer
                    {
                        Id = row.Uid, Product = product, Package = Str(root, "package"),
                        Company = Str(root, "company"), ArticleName = Str(root, "articleName"),
                        Price = Get(root, "price") is { } price && price.ValueKind == JsonValueKind.Number && price.TryGetDecimal(out var amount) ? amount : null,
                        Currency = Str(root, "currency") is { Length: > 0 } currency ? currency : null,
                        Seen = Str(root, "seen") is { Length: > 0 } seen ? seen : null,
                    });
                }
            }
            catch (JsonException) { /* a payload that isn't what the app wrote — skipped */ }
        }
        // Offers are matched against the products that were parsed, so an offer pointing at an
        // untitled or unreadable product is dropped with it.
        var ids = products.Select(p => p.Id).ToHashSet();
        var sortedProducts = new List<Product>();
        // Titles are compared case-insensitively under the current culture, so the order can
        // differ between cultures.
        sortedProducts.AddRange(products.OrderBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase));
        var sortedOffers = new List<ProductOffer>();
        sortedOffers.AddRange(offers.Where(o => ids.Contains(o.Product)).OrderBy(o => o.Company, StringComparer.CurrentCultureIgnoreCase));
        return new StoredProducts(new ValueList<Product>(sortedProducts), new ValueList<ProductOffer>(sortedOffers));
    }

    /// <summary>The fields a product record holds.</summary>
    public static readonly string[] ProductFields = ["title", "group", "category", "areaTitle", "packages", "note", "retired"];

    /// <summary>
    /// A null Category or AreaTitle is written as JSON null, which Get treats as absent, so it
    /// reads back as null. Packages are written with the keys that Packages parses, and the unit is
    /// converted through Products.UnitCode.
    /// </summary>
    public static Dictionary<string, JsonElement> ProductValues(Product product) => new()
    {
        ["title"] = Json(product.Title),
        ["group"] = Json(product.Group),
        ["category"] = Json(product.Category),
        ["areaTitle"] = Json(product.AreaTitle),
        ["packages"] = Json(product.Packages.Select(p => new { id = p.Id, count = p.Count, size = p.Size, unit = Products.UnitCode(p.Unit), label = p.Label })),
        ["note"] = Json(product.Note),
        ["retired"] = Json(product.Retired),
    };

    public static readonly string[] OfferFields = ["product", "package", "company", "articleName", "price", "currency", "seen"];

    /// <summary>
    /// Product is written as a Guid string that Guid.TryParse accepts when the record is read back.
    /// </summary>
    public static Dictionary<string, JsonElement> OfferValues(ProductOffer offer) => new()
    {
        ["product"] = Json(offer.Product.ToString()),
        ["package"] = Json(offer.Package),
        ["company"] = Json(offer.Company),
        ["articleName"] = Json(offer.ArticleName),
        ["price"] = Json(offer.Price),
        ["currency"] = Json(offer.Currency),
        ["seen"] = Json(offer.Seen),
    };

    private static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// A missing property and an explicit JSON null are treated alike.
    /// </summary>
    private static JsonElement? Get(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value) && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) ? value : null;

    /// <summary>
    /// For example, a title of "  Milk " yields "Milk", while a numeric title yields "" and causes
    /// the product to be skipped.
    /// </summary>
    private static string Str(JsonElement root, string name) =>
        Get(root, name) is { ValueKind: JsonValueKind.String } value ? value.GetString()?.Trim() ?? "" : "";

    private static IReadOnlyList<ProductPackage> Packages(JsonElement root)
    {
        // An entry is skipped if it isn't an object, lacks an id, has a unit for which
        // Products.ParseUnit returns nothing, or lacks a numeric size that fits a decimal.
        if (Get(root, "packages") is not { ValueKind: JsonValueKind.Array } array) return Array.Empty<ProductPackage>();
        var packages = new List<ProductPackage>();
        foreach (var entry in array.EnumerateArray())
        {
            if (entry.ValueKind != JsonValueKind.Object) continue;
            var id = Str(entry, "id");
            if (id.Length == 0) continue;
            if (Products.ParseUnit(Str(entry, "unit")) is not { } unit) continue;
            if (Get(entry, "size") is not { } sizeElement || sizeElement.ValueKind != JsonValueKind.Number || !sizeElement.TryGetDecimal(out var size)) continue;
            // A stored count of 0 or -3 becomes 1, and 2.5 fails TryGetInt32, so it also becomes
            // 1.
            var count = Get(entry, "count") is { } countElement && countElement.ValueKind == JsonValueKind.Number && countElement.TryGetInt32(out var storedCount) ? Math.Max(1, storedCount) : 1;
            packages.Add(new ProductPackage(id, count, size, unit, Str(entry, "label")));
        }
        return packages;
    }
}
