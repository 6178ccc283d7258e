using System.Globalization;
using System.Text.RegularExpressions;
using Trail.Engine.Ledger;

namespace Trail.Engine.Money;

/// <summary>
/// The shared arithmetic of the product catalogue. A package reduces to a contents
/// measure in its BASE unit (kg, l or pieces), so <c>8 × 2 l</c> and <c>16 l</c> price
/// the same and amounts stay additive within a family.
/// </summary>
public static partial class Products
{
    /// <summary><c>g</c> / <c>kg</c> / <c>ml</c> / <c>cl</c> / <c>l</c> / <c>pc</c>.</summary>
    public static string UnitCode(ProductUnit unit) => unit switch
    {
        ProductUnit.Gram => "g",
        ProductUnit.Kilogram => "kg",
        ProductUnit.Millilitre => "ml",
        ProductUnit.Centilitre => "cl",
        ProductUnit.Litre => "l",
        _ => "pc",
    };

    /// <summary>Back from a code; anything unrecognised is null.</summary>
    public static ProductUnit? ParseUnit(string? code) => code?.Trim().ToLowerInvariant() switch
    {
        "g" => ProductUnit.Gram,
        "kg" => ProductUnit.Kilogram,
        "ml" => ProductUnit.Millilitre,
        "cl" => ProductUnit.Centilitre,
        "l" => ProductUnit.Litre,
        "pc" => ProductUnit.Piece,
        _ => null,
    };

    /// <summary>Weight, volume or pieces — different measures never combine.</summary>
    public static ProductMeasure MeasureOf(ProductUnit unit) => unit switch
    {
        ProductUnit.Gram or ProductUnit.Kilogram => ProductMeasure.Weight,
        ProductUnit.Millilitre or ProductUnit.Centilitre or ProductUnit.Litre => ProductMeasure.Volume,
        _ => ProductMeasure.Pieces,
    };

    /// <summary>
    /// What one package holds: <c>count × size</c> in its base unit — kilograms, litres
    /// and pieces stay as they are, only <c>g</c> / <c>ml</c> / <c>cl</c> convert.
    /// </summary>
    public static decimal Contents(ProductPackage package)
    {
        // A count of zero or below reads as one package, so a bare size still holds its own
        // contents; 500 g gives 0.5 kg.
        var amount = Math.Max(1, package.Count) * package.Size;
        return package.Unit switch
        {
            ProductUnit.Gram or ProductUnit.Millilitre => amount / 1000m,
            ProductUnit.Centilitre => amount / 100m,
            _ => amount,
        };
    }

    /// <summary>
    /// The package's price over what it holds. Null when the package holds nothing.
    /// </summary>
    public static decimal? UnitPrice(decimal price, ProductPackage package)
    {
        var contents = Contents(package);
        // Zero or negative contents give no unit price rather than a division by zero.
        return contents > 0 ? Balances.RoundCents(price / contents) : null;
    }

    /// <summary>
    /// What a line weighs when its price is for a weight — <c>3,74 kg × 22 kr/kg</c> —
    /// or null for everything else.
    /// </summary>
    public static (decimal Amount, decimal Per, ProductUnit Unit)? Weighed(ExpenseLine line)
    {
        // Amount and per must both be positive and the unit a weight or volume; a piece unit or an
        // unreadable code means the line is not weighed.
        if (line.Amount is > 0m and var amount && line.Per is > 0m and var per
            && ParseUnit(line.AmountUnit) is { } unit and not ProductUnit.Piece)
        {
            return (amount, per, unit);
        }

        return null;
    }

    /// <summary>A reading of <paramref name="size"/> in the family's base unit.</summary>
    public static decimal InBase(decimal size, ProductUnit unit) => unit switch
    {
        ProductUnit.Gram or ProductUnit.Millilitre => size / 1000m,
        ProductUnit.Centilitre => size / 100m,
        _ => size,
    };

    /// <summary>
    /// What one contents unit cost on tonight's receipt: a weighed line prices its own
    /// weight per base unit, a packs line its package per contents unit. Null when neither
    /// reading applies.
    /// </summary>
    public static decimal? PaidPerUnit(ExpenseLine line, ProductPackage? package, decimal keep = 1m)
    {
        if (line.Price is not { } price)
        {
            return null;
        }

        if (Weighed(line) is { } weighed)
        {
            // The price is per weighed.Per units, so it divides by that reading in base units: 22
            // kr per 500 g gives 44 kr/kg.
            return Balances.RoundCents(Off(price, line) * keep / InBase(weighed.Per, weighed.Unit));
        }

        // A packs line without a package has no contents to divide by.
        return package is null ? null : UnitPrice(Off(price, line) * keep, package);
    }

    /// <summary>
    /// What the saved package cost on tonight's receipt: the line's price, or for a
    /// weighed line its price scaled to the package's contents. Null when the line has
    /// no price, or a weighed line has no package of the same measure.
    /// </summary>
    public static decimal? PackagePrice(ExpenseLine line, ProductPackage? package)
    {
        if (line.Price is not { } price)
        {
            return null;
        }

        if (Weighed(line) is not { } weighed)
        {
            return price;
        }

        // A weighed price only scales onto a package measured the same way; kilograms never
        // convert into litres or pieces.
        if (package is null || MeasureOf(package.Unit) != MeasureOf(weighed.Unit))
        {
            return null;
        }

        // Scales the per-unit price to the package: 22 kr per 1 kg on a 2 × 500 g package gives 22
        // kr.
        return Balances.RoundCents(price * Contents(package) / InBase(weighed.Per, weighed.Unit));
    }

    /// <summary>The capture's discount applied to an unshared line.</summary>
    private static decimal Off(decimal price, ExpenseLine line) =>
        price * (1 - Math.Min(100, Math.Max(0, line.Discount ?? 0)) / 100m);

    /// <summary>
    /// The typed-weight reading of a line — a single unweighed line whose note holds its
    /// weight in kilograms, read as a price per kilogram. Null when there is no weight to
    /// find or the line already has an amount.
    /// </summary>
    public static ExpenseLine? Reweighed(ExpenseLine line)
    {
        // Only a single line with no amount yet, a price and a note can be reweighed; a line
        // already weighed stays as it is.
        if (line.Amount is not null || line.Quantity != 1 || line.Price is not { } amount
            || line.Note is not { } note)
        {
            return null;
        }

        var match = WeightNotePattern().Match(note.Trim());
        // The weight must be a positive invariant-culture decimal; a zero would divide the price
        // below.
        if (!match.Success
            || !decimal.TryParse(match.Groups[1].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var kg)
            || kg <= 0)
        {
            return null;
        }

        // The total becomes a price per kilogram: 44 kr for 0.8 kg reads as 55 kr/kg, and the note
        // is consumed.
        return line with
        {
            Amount = kg,
            AmountUnit = UnitCode(ProductUnit.Kilogram),
            Per = 1,
            Price = Balances.RoundCents(amount / kg),
            Note = null,
        };
    }

    /// <summary>
    /// Only a dotted decimal followed by " kg" matches; "1 kg" or "0,8 kg" do not.
    /// </summary>
    [GeneratedRegex("^([0-9]+\\.[0-9]+) kg$")]
    private static partial Regex WeightNotePattern();

    /// <summary>What the saved package cost on tonight's receipt — the line with its capture discount applied, unshared.</summary>
    public static decimal? PaidPrice(ExpenseLine line, decimal keep = 1m) =>
        line.Price is { } price ? Balances.RoundCents(Off(price, line) * keep) : null;

    /// <summary>The package a product was saved with — null when it was removed or never picked.</summary>
    public static ProductPackage? PackageOf(Product product, string? id) =>
        id is null ? null : product.Packages.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Names compare trimmed and case-blind; two nulls count as equal.
    /// </summary>
    private static bool SameName(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The learned price whose company and article name both equal the given text's —
    /// exactly one, or null. Several matches stay ambiguous.
    /// </summary>
    public static ProductOffer? Match(string name, string company, IEnumerable<ProductOffer> offers)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(company))
        {
            return null;
        }

        // Taking two is enough to tell one match from several without walking every offer.
        var matches = offers.Where(o => SameName(o.Company, company) && SameName(o.ArticleName, name)).Take(2).ToList();
        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>The product an article name reads as — its title the name, its size, unit and pack count the remainder — or null.</summary>
    public static (Guid Id, string Package)? ByTitle(string name, IEnumerable<Product> products)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        // Without a readable package only a product with a single package matches;
        // a read package must equal one of the product's own.
        var (title, read) = FromName(name);
        // Retired products never match, and a title shared by two products matches none.
        var matches = products.Where(p => !p.Retired && SameName(p.Title, title)).Take(2).ToList();
        if (matches.Count != 1)
        {
            return null;
        }

        var product = matches[0];
        var package = read is null
            ? product.Packages.Count == 1 ? product.Packages[0] : null
            : product.Packages.FirstOrDefault(p => p.Count == read.Count && p.Size == read.Size && p.Unit == read.Unit);
        return package is null ? null : (product.Id, package.Id);
    }

    /// <summary>
    /// The active products' packages in the book, by title. Packages with an offer at the
    /// company come first, then those without one. The offers are matched by company.
    /// </summary>
    public static IReadOnlyList<ProductPick> Picks(string company, IEnumerable<Product> products, IEnumerable<ProductOffer> offers)
    {
        // A blank company matches no offer, so every package lands among the trackable.
        var inStore = offers.Where(o => !string.IsNullOrWhiteSpace(company) && SameName(o.Company, company)).ToList();
        List<ProductPick> priced = [];
        List<ProductPick> trackable = [];
        foreach (var product in products.Where(p => !p.Retired).OrderBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            foreach (var package in product.Packages)
            {
                // Only the first offer for a product-package counts when the book holds several.
                var offer = inStore.FirstOrDefault(o => o.Product == product.Id && o.Package == package.Id);
                (offer is null ? trackable : priced).Add(new ProductPick(product, package, offer));
            }
        }

        // Priced picks come first; within each group the title order stays.
        return [.. priced, .. trackable];
    }

    /// <summary>The shop's discount percent, capped at 100, off the shelf price; no positive percent leaves the price as it is.</summary>
    public static decimal AfterShop(decimal price, decimal? percent) =>
        percent is > 0 ? Balances.RoundCents(price * (1 - Math.Min(100, percent.Value) / 100m)) : price;

    /// <summary>
    /// The cheapest of the offers for a product's packages. An offer in another currency
    /// drops out — one currency is compared.
    /// <paramref name="shopOff"/> resolves a shop's discount (null = none),
    /// so the reading is what the shop actually charges.
    /// </summary>
    public static (ProductOffer Offer, ProductPackage Package, decimal Unit)? Cheapest(Product product, IEnumerable<ProductOffer> offers, string currency, Func<string, decimal?>? shopOff = null)
    {
        (ProductOffer Offer, ProductPackage Package, decimal Unit)? best = null;
        foreach (var offer in offers.Where(o => o.Product == product.Id))
        {
            // An offer with no currency is kept and compared as if in the asked currency.
            if (offer.Currency is { Length: > 0 } other && !string.Equals(other, currency, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The shop's discount is applied before the unit price, so offers are ranked on what
            // is charged.
            var price = AfterShop(offer.Price.Value, shopOff?.Invoke(offer.Company));
            // An offer whose package was removed, or whose package holds nothing, cannot be
            // ranked.
            if (PackageOf(product, offer.Package) is not { } package || UnitPrice(price, package) is not { } unit)
            {
                continue;
            }
            // Strictly lower wins, so on a tie the earlier offer stays.
            if (best is null || unit < best.Value.Unit)
            {
                best = (offer, package, unit);
            }
        }

        return best;
    }

    /// <summary>
    /// An article name read as <c>(product title, package)</c> — the last size in the name
    /// wins, and a number without a realistic unit (<c>1 %</c>) is no size at all. "ca."
    /// marks an approximate weight that is no fixed package — that reads as the bare title.
    /// </summary>
    public static (string Title, ProductPackage? Package) FromName(string name)
    {
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

        // A unit split off by a space (`1 x 1 l`) belongs to its size.
        for (var i = words.Count - 1; i > 0; i--)
        {
            // Walking backwards lets the merge drop a word without shifting words still to visit;
            // a size plus "pc" is never joined.
            if (ParseUnit(words[i].ToLowerInvariant()) is { } unit and not ProductUnit.Piece && SizePattern().IsMatch(words[i - 1] + words[i]))
            {
                words[i - 1] += words[i];
                words.RemoveAt(i);
            }
        }

        // Searching from the end makes the last size in the name the one that counts.
        for (var i = words.Count - 1; i >= 0; i--)
        {
            if (SizePattern().Match(words[i]) is { Success: true } size && !words[i].Contains("ca.", StringComparison.OrdinalIgnoreCase)
                && (i <= 0 || !words[i - 1].EndsWith("ca.", StringComparison.OrdinalIgnoreCase))
                && ParseUnit(size.Groups["unit"].Value) is { } unit)
            {
                // A count written into the size (6x330ml) comes from the pattern itself.
                var count = size.Groups["count"].Success ? int.Parse(size.Groups["count"].Value, CultureInfo.InvariantCulture) : 1;
                // A decimal comma reads as a point, so 1,5 l is 1.5 litres.
                var amount = decimal.Parse(size.Groups["size"].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
                var from = i;

                // A pack count standing alone (`6 x 330 ml`) belongs to the size.
                if (!size.Groups["count"].Success && i >= 2 && words[i - 1] is "x" or "X" or "×"
                    && int.TryParse(words[i - 2], NumberStyles.None, CultureInfo.InvariantCulture, out var packs))
                {
                    count = packs;
                    from = i - 2;
                }

                // A zero count or zero size is no package, and the search moves on to an earlier
                // word.
                if (count >= 1 && amount > 0)
                {
                    // A range dash or a word ending in a colon just before the size
                    // leaves the title together with the size.
                    while (from > 0 && (words[from - 1] is "-" or "–" || words[from - 1].EndsWith(':')))
                    {
                        from--;
                    }

                    // Removes the size and any separate pack count, keeping words on both sides in
                    // order.
                    var title = string.Join(' ', words.Where((_, j) => j < from || j > i));
                    // When the name is nothing but its size, the whole name stays as the title.
                    return (title.Length > 0 ? title : name.Trim(), new ProductPackage("", count, amount, unit, ""));
                }
            }
        }

        // An approximate weight (`ca. 400 g`) is no package, so the bare title.
        if (WeighedNamePattern().Match(name.Trim()) is { Success: true } garbled && garbled.Groups[1].Value.Trim().Length > 0)
        {
            // Only a non-empty text before the approximate weight is taken as a title.
            return (garbled.Groups[1].Value.Trim(), null);
        }

        // A bare pack count (`18 Stk. (2x)`) — packs of pieces; the bracketed count
        // goes with the packaging, never into the title.
        for (var i = words.Count - 1; i >= 0; i--)
        {
            // A bracketed count of one says nothing about packs and is left in the title.
            if (PiecesPattern().Match(words[i]) is { Success: true } piece && int.Parse(piece.Groups[1].Value, CultureInfo.InvariantCulture) is var packs && packs > 1)
            {
                return (string.Join(' ', words.Where((_, j) => j != i)), new ProductPackage("", packs, 1m, ProductUnit.Piece, ""));
            }
        }

        return (name.Trim(), null);
    }

    /// <summary>
    /// Count and unit are case-blind, so 6X330ML reads; "pc" is no size unit here.
    /// </summary>
    [GeneratedRegex("^(?:(?<count>[0-9]+)[xX×])?(?<size>[0-9]+(?:[.,][0-9]+)?)(?<unit>kg|g|ml|cl|l)$", RegexOptions.IgnoreCase)]
    private static partial Regex SizePattern();

    /// <summary>
    /// The optional "Po." before "ca." is dropped with the weight.
    /// </summary>
    [GeneratedRegex("^(.*?)\\s*(?:Po\\.)?ca\\.\\s*[0-9]+(?:[.,][0-9]+)?\\s*(?:kg|g)$", RegexOptions.IgnoreCase)]
    private static partial Regex WeighedNamePattern();

    [GeneratedRegex("^\\(([0-9]+)[xX×]\\)$")]
    private static partial Regex PiecesPattern();

    /// <summary>
    /// What tonight's capture says about each product's offer at this shop — a changed
    /// learned offer updates, a new sighting proposes one (null offer). Lines without a
    /// product, a package or a price are skipped, as is a weighed line whose package is
    /// not in the book.
    /// </summary>
    public static IReadOnlyList<OfferUpdate> OfferUpdates(string? company, string? day, string? currency, IEnumerable<ExpenseLine> items, IEnumerable<ProductOffer> offers, IEnumerable<Product>? products = null)
    {
        // Without a shop or a day an offer cannot be placed or dated, so nothing is reported.
        if (string.IsNullOrWhiteSpace(company) || string.IsNullOrWhiteSpace(day))
        {
            return [];
        }

        var seller = company.Trim();
        var learned = offers.Where(o => SameName(o.Company, seller)).ToList();

        // One per product-package — the last line for it wins.
        Dictionary<(Guid Product, string Package), ExpenseLine> captured = [];
        foreach (var line in items)
        {
            // Lines missing a product, a package id or a price never enter the captured set.
            if (line is { Product: { } id, Package: { Length: > 0 } package, Price: not null })
            {
                captured[(id, package)] = line;
            }
        }

        // Without products every weighed line is skipped below, as no package can be resolved.
        var catalogue = products?.ToList() ?? [];

        List<OfferUpdate> updates = [];
        foreach (var ((product, package), line) in captured)
        {
            var resolved = catalogue.FirstOrDefault(p => p.Id == product) is { } book ? PackageOf(book, package) : null;
            // A weighed line needs the book's package to scale its price to; packs lines use their
            // own price.
            if (Weighed(line) is not null && resolved is null)
            {
                continue;
            }

            if (PackagePrice(line, resolved) is not { } price)
            {
                continue;
            }

            if (learned.FirstOrDefault(o => o.Product == product && o.Package == package) is not { } offer)
            {
                // A first sighting proposes, never inserts.
                updates.Add(new OfferUpdate(null, product, package, seller, line.Name.Trim(), price, currency, day));
                continue;
            }

            // The freshest sighting wins — a backdated re-send must not rewrite it.
            if (offer.Seen is { } seen && string.CompareOrdinal(day, seen) < 0)
            {
                continue;
            }

            // An update only when the price, the currency or the seen day changed.
            var sameCurrency = string.Equals(offer.Currency ?? "", currency ?? "", StringComparison.OrdinalIgnoreCase);
            // A newer day alone still updates, so the seen day moves forward even at the same
            // price.
            if (!(offer.Price == price && sameCurrency) || offer.Seen != day)
            {
                // A learned article name is kept; the line's name only fills an empty one.
                var name = offer.ArticleName.Length > 0 ? offer.ArticleName : line.Name.Trim();
                // Without a currency on the receipt, the offer keeps its own.
                updates.Add(new OfferUpdate(offer, product, package, offer.Company, name, price, currency ?? offer.Currency, day));
            }
        }

        return updates;
    }
}
