using System.Globalization;
using Trail.Engine.Ledger;

namespace Trail.Engine.Money;

/// <summary>How sure a <see cref="PriceEntry"/> is to be what it claims to be: set only when it isn't clean.</summary>
public enum PriceDoubt
{
	/// <summary>It points at a product, but none of its packages matches (or the product has none).</summary>
	NoPackage,

	/// <summary>It has a package, but no price could be derived (nothing paid, nothing weighed).</summary>
	NoPrice,

	/// <summary>No date: the purchase has none—which is why it wasn't placed on the timeline.</summary>
	NoDay,

	/// <summary>The price is so far from the other prices of the same measure that it is probably a mistake.</summary>
	FarFromOthers
}

/// <summary>
/// Every line of a product and when the company was paid: the data of its price chart.
///
/// It doesn't care how a line was linked to the product, that's <see cref="Products.Match"/>'s problem.
/// Prices that can't be put together, like one with no unit price and one that doesn't weigh anything,
/// are returned with their <see cref="PriceEntry.Doubt"/> set instead of being lost: whoever watches
/// them also watches how the product evolves.
///
/// Every entry keeps the paying currency of its purchase.
/// </summary>
public static class PriceHistory
{
	/// <summary>Every line of the given purchases that is linked to <paramref name="product"/>.</summary>
	public static IReadOnlyList<PriceEntry> Of(Product product, IEnumerable<(Guid Id, Purchase Purchase)> purchases, string home)
	{
		var entries = new List<PriceEntry>();
		foreach (var (id, purchase) in purchases)
		{
			var percent = OrderDiscountOf(purchase);
			// The order's discount is spread over every line. A 10% order discount leaves a share
			// of 0.9, and since the percent is capped at 100 the share never goes below 0.
			var share = 1.0m - (percent ?? 0) / 100;
			foreach (var line in purchase.Items.Where(i => i.Product == product.Id))
			{
				var package = Products.PackageOf(product, line.Package);
				// Without a purchase date, the delivery date places the line on the timeline.
				var day = purchase.Date ?? purchase.DeliveryDate;
				var weighed = Products.Weighed(line);

				entries.Add(new PriceEntry
				{
					Purchase = id,
					Day = day,
					Company = purchase.CompanyTitle?.Trim() ?? "",
					ItemName = line.Name.Trim(),
					Package = package,
					Quantity = weighed is null ? Math.Max(1, line.Quantity) : 1,
					Weighed = weighed,
					Price = line.Price,
					Discount = line.Discount is > 0 ? line.Discount : null,
					OrderDiscount = percent,
					Paid = Products.PaidPrice(line, share),
					PerUnit = Products.PaidPerUnit(line, package, share),
					Spent = Totals.LineTotal(line) is { } total
						? Balances.RoundCents(total * share)
						: null,
					Currency = (purchase.Currency ?? home).ToUpperInvariant(),
					Doubt = package is null ? PriceDoubt.NoPackage
						: line.Price is null ? PriceDoubt.NoPrice
						: day is null ? PriceDoubt.NoDay
						: null
				});
			}
		}

		//When prices of the same measure and currency make a plausible history, they shouldn't be far from each other:
		//one of them far away is the one that is probably wrong, not the whole history.
		for (var i = 0; i < entries.Count; i++)
		{
			var entry = entries[i];
			if (entry.Doubt is null && entry.PerUnit is { } perUnit)
			{
				var others = entries
					.Where((e, j) => j != i && e.PerUnit is not null && e.Currency == entry.Currency
						&& MeasureOf(e) == MeasureOf(entry))
					.Select(e => e.PerUnit!.Value)
					.Order()
					.ToList();
				// With fewer than three other prices there's no history to be far from, so nothing
				// is flagged.
				if (others.Count >= 3)
				{
					// The median is taken over the other entries only, so the entry being judged
					// can't pull it towards itself. With others 1.00, 2.00, 3.00 and 5.00 it is
					// 2.50.
					var median = others.Count % 2 == 1
						? others[others.Count / 2]
						: (others[others.Count / 2 - 1] + others[others.Count / 2]) / 2.0m;
					// An entry is flagged when it is more than twice the median or less than half
					// of it. With a median of 2.00, anything above 4.00 or below 1.00 is flagged.
					// A zero median flags nothing, because every price would be infinitely far
					// from it.
					if (median > 0 && (perUnit > median * 2 || perUnit * 2 < median))
						entries[i] = entry with { Doubt = PriceDoubt.FarFromOthers };
				}
			}
		}

		// Undated entries go last. Dated ones are sorted by their day string in ordinal order,
		// newest first.
		return entries
			.OrderBy(e => e.Day is null)
			.ThenByDescending(e => e.Day, StringComparer.Ordinal)
			.ToList();
	}

	/// <summary>
	/// The percentage of a purchase that its discounts are worth (<see cref="PriceEntry.OrderDiscount"/>):
	/// its own <see cref="Purchase.Discount"/> plus the bonuses and discounts by position, over the total of the
	/// positive-priced items. <c>null</c> when there is no discount at all.
	/// </summary>
	public static decimal? OrderDiscountOf(Purchase purchase)
	{
		decimal itemsTotal = 0, bonuses = 0;
		// A zero or negative purchase discount is ignored, as if there were none.
		var discount = purchase.Discount is > 0 ? purchase.Discount.Value : 0m;
		foreach (var line in purchase.Items)
		{
			// Lines whose total can't be computed count neither as items nor as bonuses.
			if (Totals.LineTotal(line) is not { } total)
				continue;
			if (total > 0)
				itemsTotal += total;
			else if (total < 0 && line.Product is null) //a discount that isn't about a product
				bonuses -= total;
		}

		var order = discount + bonuses;
		// Bonuses and the purchase's discount are compared with the positive items only. A
		// discount of 5 plus bonuses of 5 on 200 of items gives 5%. The result is capped at 100%,
		// and it is null when there are no positive items to divide by.
		return order > 0 && itemsTotal > 0 ? Math.Min(100m, order / itemsTotal * 100) : null;
	}

	/// <summary>Purchases, packages and spending in the home currency, year by year, most recent first.</summary>
	public static IReadOnlyList<PriceYear> Years(IEnumerable<PriceEntry> entries, string home)
	{
		// The first four characters of the day are read as the year. Only entries in the home
		// currency are summed, so amounts in different currencies never mix.
		return [.. entries
			.Where(e => e.Day is { Length: >= 4 } && e.Currency == home.ToUpperInvariant())
			.GroupBy(e => int.Parse(e.Day![..4], CultureInfo.InvariantCulture))
			.OrderByDescending(g => g.Key)
			.Select(g => new PriceYear(g.Key, g.Select(e => e.Purchase).Distinct().Count(),
				g.Sum(e => e.Quantity), Balances.RoundCents(g.Sum(e => e.Spent ?? 0))))]; //the order's share, like everything measured here
	}

	/// <summary>
	/// Price per unit over time, one <see cref="PriceSeries"/> per company (shops and online stores), in the
	/// most frequent measure of the product: prices in different measures don't compare.
	/// Empty when there is nothing useful to plot.
	/// </summary>
	public static IReadOnlyList<PriceSeries> Series(IEnumerable<PriceEntry> entries, string home)
	{
		// Only dated entries with a price per unit in the home currency can be plotted.
		var usable = entries.Where(e => e.Day is not null && e.PerUnit is not null
			&& e.Currency == home.ToUpperInvariant()).ToList();
		if (usable.Count == 0)
			return [];

		// A tie keeps whichever measure was met first, because OrderByDescending is stable.
		// Entries with no measure form a group of their own and can win.
		var measure = usable.GroupBy(MeasureOf).OrderByDescending(g => g.Count()).First().Key;
		return [.. usable.Where(e => MeasureOf(e) == measure)
			.GroupBy(e => e.Company, StringComparer.CurrentCultureIgnoreCase)
			.OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
			.Select(g => new PriceSeries(g.Key, [.. g.OrderBy(e => e.Day, StringComparer.Ordinal)
				.Select(e => (e.Day!, e.PerUnit!.Value))]))];
	}

	/// <summary>The measure an entry's price per unit is in derived from its package, or its custom <see cref="PriceEntry.Weighed"/> pack.</summary>
	public static ProductMeasure? MeasureOf(PriceEntry entry)
		=> entry.Weighed is { } weighed ? Products.MeasureOf(weighed.Unit)
			: entry.Package is { } package ? Products.MeasureOf(package.Unit) : null;

	/// <summary>
	/// The lines of purchases (and to which package of <paramref name="product"/> each one should be linked) whose item isn't
	/// linked to anything yet but which <see cref="Products.Match"/> recognises as one of the product's offers, or whose name matches the product.
	/// </summary>
	public static IReadOnlyList<(Guid Purchase, int Item, string Package)> Unlinked(Product product,
		IEnumerable<ProductOffer> offers, IEnumerable<(Guid Id, Purchase Purchase)> purchases)
	{
		var mine = offers.Where(o => o.Product == product.Id).ToList();
		var result = new List<(Guid Purchase, int Item, string Package)>();
		foreach (var (id, purchase) in purchases)
			for (var i = 0; i < purchase.Items.Count; i++)
			{
				var line = purchase.Items[i];
				// Lines already linked to any product are left alone, even when they'd match this
				// one.
				if (line.Product is not null)
					continue;

				// A recognised offer wins over a plain name match, because it names the exact
				// package.
				if (Products.Match(line.Name, purchase.CompanyTitle, mine) is { } offer)
					result.Add((id, i, offer.Package));
				else if (Products.ByTitle(line.Name, [product]) is (_, var package))
					result.Add((id, i, package));
			}
		return result;
	}
}

/// <summary>The cost of one product in one year: how many purchases and packages, and what was spent after the order's discount.</summary>
public sealed record PriceYear(int Year, int Purchases, int Packages, decimal Spent);

/// <summary>Price per unit over time for one company, in the home currency.</summary>
public sealed record PriceSeries(string Company, IReadOnlyList<(string Day, decimal PerUnit)> Points);
