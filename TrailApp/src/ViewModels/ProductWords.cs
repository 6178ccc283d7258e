using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Trail.Engine.Money;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>What a product costs, said as the shelf reads it: a package "330 ml box", a package's price per
/// litre, and a product sold "0,850 kg, 76,50 SEK, 100 gram, 9 SEK" — the declared price at the unit it was weighed at, then
/// per the base the store shelves by. The same wording on a sheet, a list, the pick pane and the catalogue.</summary>
public static class ProductWords
{
	/// <summary>"6 × 0,330 l" — how many there are, then the size and unit; a label in front of those is kept.</summary>
	public static string Package(ProductPackage package)
	{
		// Up to three decimals and trailing zeros dropped: 0.330 reads "0,33", 1.000 reads "1" in
		// a comma culture.
		var size = package.Size.ToString("0.###", Loc.Culture) + " " + Loc.T("productUnit." + package.Unit);
		// A count of one or less shows the size alone; only counts above one get the "6 × "
		// prefix.
		var portion = package.Count > 1 ? package.Count.ToString(Loc.Culture) + " × " + size : size;
		return package.Label.Length > 0 ? package.Label + " (" + portion + ")" : portion;
	}

	/// <summary>What a rung is sold at, when asked: per this number of grams, say that much and what it costs.</summary>
	public static string Weight((decimal Size, decimal Price, ProductUnit Unit) scale, decimal? price, string currency)
	{
		var at = scale.Size.ToString("0.###", Loc.Culture) + " " + Loc.T("productUnit." + scale.Unit);
		// With no price only the weighed amount is said.
		if (price is not { } total) return at;
		var per = Products.InBase(scale.Price, scale.Unit);
		// A basis is named only when it is of the same measure and equals the scale's own price
		// unit in base terms, e.g. 100 g for a gram scale priced per 100 g; otherwise the plain
		// unit name is used.
		var basis = Bases.FirstOrDefault(b => Products.MeasureOf(b.Value.Unit) == Products.MeasureOf(scale.Unit)
			&& Products.InBase(b.Value.Size, b.Value.Unit) == per);
		return Loc.T("product.weighedAt",
			at, Formats.Money(total, currency), basis?.Label ?? Loc.T("productUnit." + scale.Unit));
	}

	/// <summary>The units a product can be sold by, in the order shown.</summary>
	public static IReadOnlyList<Choice<ProductUnit>> Units { get; } = new List<Choice<ProductUnit>>(
		System.Enum.GetValues<ProductUnit>().Select(u => new Choice<ProductUnit>(u, Loc.T("productUnit." + u))));

	/// <summary>The units a product can honestly be weighed in: every unit but the piece.</summary>
	public static IReadOnlyList<Choice<ProductUnit>> Weights { get; } = new List<Choice<ProductUnit>>(
		Units.Where(u => u.Value != ProductUnit.Piece));

	/// <summary>The amounts offered against a weighing: the usual unit price by, not every multiple of a gram.</summary>
	public static IReadOnlyList<Choice<ProductBasis>> Bases { get; } = new List<Choice<ProductBasis>>
	{
		new(new ProductBasis(1, ProductUnit.Kilogram), Loc.T("productBasis.kg")),
		new(new ProductBasis(100, ProductUnit.Gram), Loc.T("productBasis.100g")),
		new(new ProductBasis(1, ProductUnit.Litre), Loc.T("productBasis.l")),
		new(new ProductBasis(100, ProductUnit.Millilitre), Loc.T("productBasis.100ml")),
	};

	/// <summary>The amount a price is shelved by, beside it on the pick pane: "330 ml + deposit — 7,50 SEK, 85,00 kr/l".</summary>
	public static string PerUnit(decimal perUnit, ProductPackage package, string currency)
		=> Loc.T("productPer." + Products.MeasureOf(package.Unit), Formats.Money(perUnit, currency));
}

/// <summary><paramref name="Size"/> of <paramref name="Unit"/> — "one kilogram", "one hundred grams", "one litre",
/// "one hundred millilitres". A scale, not a unit price: one kilogram and one hundred grams are different bases.</summary>
public sealed record ProductBasis(decimal Size, ProductUnit Unit);

/// <summary>One row of the pick pane: <see cref="Pick"/> and what it reads as. The pane types one thing, it offers the ways it
/// could mean; the box applies the pick and settles the price.</summary>
public sealed record ProductPickItem(ProductPick Pick, string Text, string Detail)
{
	public static ProductPickItem Of(ProductPick pick, string home)
	{
		var package = ProductWords.Package(pick.Package);
		// An offer's article name wins when it is non-empty; otherwise the row reads title then
		// package, as "Milk, 6 × 1 l".
		var text = pick.Offer is { ArticleName: { Length: > 0 } article } ? article : pick.Product.Title + ", " + package;
		var detail = pick.Offer?.Price is not { } price
			? Loc.T("product.pickUnpriced", pick.Product.Title, package)
			: Loc.T("product.pickPriced", package,
					Formats.Money(price, pick.Offer!.Currency ?? home),
					Products.UnitPrice(price, pick.Package) is { } perUnit
						? ProductWords.PerUnit(perUnit, pick.Package, pick.Offer.Currency ?? home)
						: "");
		return new ProductPickItem(pick, text, detail);
	}

	public override string ToString() => Text;

	/// <summary>What the pane matches the typed text against — the row's text, the product's title and its group.
	/// Built here, where both strings are made; the view only passes it.</summary>
	public static readonly Avalonia.Controls.AutoCompleteFilterPredicate<object> Filter = (search, item) =>
	{
		if (item is not ProductPickItem pick) return false;
		// Null search counts as empty; an empty or blank search matches every row.
		var text = (search ?? "").Trim();
		// Matching is a current-culture, case-insensitive substring test on the row text, product
		// title and group.
		return text.Length == 0
			|| pick.Text.Contains(text, System.StringComparison.CurrentCultureIgnoreCase)
			|| pick.Pick.Product.Title.Contains(text, System.StringComparison.CurrentCultureIgnoreCase)
			|| pick.Pick.Product.Group.Contains(text, System.StringComparison.CurrentCultureIgnoreCase);
	};
}
