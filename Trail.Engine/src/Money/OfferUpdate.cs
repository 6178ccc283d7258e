namespace Trail.Engine.Money;

/// <summary>
/// An offer whose <see cref="ProductOffer.Seen"/> moved forward: the page it
/// came from was downloaded again. Holds the previous offer next to the
/// current values so a consumer can show what changed.
/// </summary>
/// <param name="Existing">The offer being replaced, at the older date.</param>
/// <param name="Product">ProtocolItem.ArticleProductId.</param>
/// <param name="Package">ProtocolItem.ArticleName: verbatim.</param>
/// <param name="Company">BillerName from the ArticleGroup envelope.</param>
/// <param name="ArticleName">ProtocolItem.NameShort: the source's row name.</param>
/// <param name="Price">ProtocolItem.Price (decimal).</param>
/// <param name="Currency">ProtocolItem.Currency.</param>
/// <param name="Seen">When the page was downloaded (UTC ffff-zz).</param>
public sealed record OfferUpdate(
    ProductOffer Existing,
    System.Guid Product,
    string Package,
    string Company,
    string ArticleName,
    decimal Price,
    string Currency,
    string Seen);
