using Trail.Engine.Money;

namespace Trail.Data;

/// <summary>
/// Money products and their source merchant link rows.
/// </summary>
/// <param name="Products">Products by id.</param>
/// <param name="Offers">Merchant links.</param>
public sealed record StoredProducts(
    IReadOnlyList<Product> Products,
    IReadOnlyList<ProductOffer> Offers)
{
    /// <summary>
    /// Snapshot with no products.
    /// </summary>
    public static readonly StoredProducts Empty = new([], []);
}
