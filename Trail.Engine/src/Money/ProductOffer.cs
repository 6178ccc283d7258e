namespace Trail.Engine.Money;

/// <summary>
/// One priced row at one wholesaler: a <see cref="ProductPackage"/> (an
/// Ampul, a Viil, a Koguvalt) at the wholesaler offering it, priced by the
/// methodology. <see cref="Product"/> is the package's owner — a derived link,
/// carried to keep hash lookups on the hottest read path.
/// </summary>
public sealed record ProductOffer
{
    /// <summary>ProtocolItem.Id — the page hash; also the dedup key.</summary>
    public System.Guid Id { get; init; }

    /// <summary>ProtocolItem.ArticleProductId.</summary>
    public System.Guid Product { get; init; }

    /// <summary>ProtocolItem.ArticleName — the source's row name, verbatim: "50 Viili", never the bare "Viil". The stable handle a folio row and the receipts share.</summary>
    public string Package { get; init; } = "";

    /// <summary>BillerName from the ArticleGroup envelope.</summary>
    public string Company { get; init; } = "";

    /// <summary>
    /// Kept separate from Package: OfferUpdate fills this from ProtocolItem.NameShort, while
    /// Package stays the verbatim ArticleName.
    /// </summary>
    public string ArticleName { get; init; } = "";

    /// <summary>ProtocolItem.Price.</summary>
    public decimal? Price { get; init; }

    /// <summary>
    /// Goes with Price and stays empty while Price is null; an offer row with no price carries no
    /// currency either.
    /// </summary>
    public string Currency { get; init; } = "";

    /// <summary>When the page was downloaded (state.tsv SavedOn, UTC, ffff-zz). All-Xs when the page came from a file dropped into the seen tree rather than being downloaded.</summary>
    public string Seen { get; init; } = "";
}
