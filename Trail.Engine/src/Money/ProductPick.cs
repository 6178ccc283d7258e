namespace Trail.Engine.Money;

/// <summary>
/// One <see cref="ProductPackage"/> at one Company, with its
/// <see cref="Product"/> and the <see cref="ProductOffer"/> the methodology
/// chose — the unit of both <see cref="Methodology.Plan"/> and the published
/// execution. No rank: which package is the project's baseline is a menu
/// decision, and the decision is the project's to make.
/// </summary>
/// <param name="Product">Id, Title, Group, Category, AreaTitle — the resolved product.</param>
/// <param name="Package">Package, Per, Note — the package taken and how it priced.</param>
/// <param name="Offer">Id, Package, Company, ArticleName, Price, Currency, Seen — the offer taken.</param>
public sealed record ProductPick(Product Product, ProductPackage Package, ProductOffer Offer);
