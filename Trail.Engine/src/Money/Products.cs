using System.Collections;
using System.Text.RegularExpressions;
using Trail.Engine.Ledger;

namespace Trail.Engine.Money;

/// <summary>Articles and what shops charge for them: prices per unit, the cheapest
/// offer of an article, and the offers a receipt updates. A shop's percent off is
/// applied when offers are compared and is never stored with the price.</summary>
public static partial class Products
{
    /// <summary>The code a unit is written with.</summary>
    public static string UnitCode(ProductUnit unit) => unit switch
    {
        ProductUnit.Gram => "g",
        ProductUnit.Kilogram => "kg",
        ProductUnit.Millilitre => "ml",
        ProductUnit.Centilitre => "cl",
        ProductUnit.Litre => "l",
        _ => "pc",
    };

    /// <summary>The unit a code names (case and surrounding space free); null when it names none.</summary>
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

    /// <summary>The measure a unit belongs to: weight, volume or pieces.</summary>
    public static ProductMeasure MeasureOf(ProductUnit unit) => unit switch
    {
        ProductUnit.Gram or ProductUnit.Kilogram => ProductMeasure.Weight,
        ProductUnit.Millilitre or ProductUnit.Centilitre or ProductUnit.Litre => ProductMeasure.Volume,
        _ => ProductMeasure.Pieces,
    };

    /// <summary>A package's contents in its measure's base unit: kilograms, litres or pieces.</summary>
    public static decimal Contents(ProductPackage package)
    {
        // A count of zero or less counts as one package. Example: 4 x 250 g is 1000 g, which is 1
        // kg.
        var contents = Math.Max(1, package.Count) * package.Size;
        return package.Unit switch
        {
            ProductUnit.Gram or ProductUnit.Millilitre => contents / 1000,
            ProductUnit.Centilitre => contents / 100,
            _ => contents,
        };
    }

    /// <summary>The price per measure of a package; null when it contains nothing.</summary>
    public static decimal? UnitPrice(decimal price, ProductPackage package)
    {
        var contents = Contents(package);
        // Example: 2.49 for 500 g is 2.49 / 0.5, which gives 4.98 per kg. Empty contents answer
        // null instead of dividing by zero.
        return contents > 0 ? Balances.RoundCents(price / contents) : null;
    }

    /// <summary>What was weighed at the checkout, when the receipt says so.</summary>
    public static (decimal Amount, decimal Per, ProductUnit Unit)? Weighed(ExpenseLine line)
    {
        if (line.Amount is not > 0 || line.Per is not > 0) return null;
        var unit = ParseUnit(line.AmountUnit);
        return unit is null or ProductUnit.Piece ? null : (line.Amount.Value, line.Per.Value, unit.Value);
    }

    /// <summary>A size in its measure's own base unit: kilograms and litres, never milli or centi.</summary>
    public static decimal InBase(decimal size, ProductUnit unit) => unit switch
    {
        ProductUnit.Gram or ProductUnit.Millilitre => size / 1000,
        ProductUnit.Centilitre => size / 100,
        _ => size,
    };

    /// <summary>The price per unit a shopping line paid after its discount: per
    /// kilogram or per litre of what was weighed at the checkout, when the receipt
    /// carries that; otherwise per unit of the package. <paramref name="keep"/> is
    /// the share of the price that is counted.</summary>
    public static decimal? PaidPerUnit(ExpenseLine line, ProductPackage? package, decimal keep = 1)
    {
        if (line.Price is not { } price) return null;
        // Per is the quantity the line's price is for. Example: 6.45 per 500 g with 10 percent off
        // is 5.805 / 0.5, which gives 11.61 per kg.
        if (Weighed(line) is { } weighed)
            return Balances.RoundCents(Off(price, line) * keep / InBase(weighed.Per, weighed.Unit));
        return package == null ? null : UnitPrice(Off(price, line) * keep, package);
    }

    /// <summary>What one package cost: the line's price, or for what was weighed at
    /// the checkout, the weighed price scaled to the package's contents; null when
    /// there is no package of the same measure.</summary>
    public static decimal? PackagePrice(ExpenseLine line, ProductPackage? package)
    {
        if (line.Price is not { } price) return null;
        // The line's discount is not taken off here.
        if (Weighed(line) is not { } weighed) return price;
        // Example: 9.80 per 1 kg scaled to a 500 g package is 4.90. A weight price never prices a
        // volume or piece package.
        return package == null || MeasureOf(package.Unit) != MeasureOf(weighed.Unit)
            ? null
            : Balances.RoundCents(price * Contents(package) / InBase(weighed.Per, weighed.Unit));
    }

    /// <summary>The price after the line's discount percent, kept between 0 and 100.</summary>
    private static decimal Off(decimal price, ExpenseLine line) =>
        price * (1 - Math.Min(100, Math.Max(0, line.Discount ?? 0)) / 100);

    /// <summary>A line of one whose note holds its weight in kilograms, written as
    /// a weighed line with the price per kilogram. Null when the line does not
    /// read that way.</summary>
    public static ExpenseLine? Reweighed(ExpenseLine line)
    {
        if (line.Amount is not null || line.Quantity != 1 || line.Price is not { } price
            || line.Note is not { } note) return null;
        // Example: price 3.37 with the note "0.482 kg" becomes 0.482 kg at 3.37 / 0.482, which is
        // 6.99 per kg. A note of zero weight is refused.
        var match = WeightNote().Match(note.Trim());
        return match.Success
               && decimal.TryParse(match.Groups[1].Value, System.Globalization.NumberStyles.AllowDecimalPoint,
                                   System.Globalization.CultureInfo.InvariantCulture, out var grams)
               && grams > 0
            ? line with
            {
                Amount = grams,
                AmountUnit = UnitCode(ProductUnit.Kilogram),
                Per = 1,
                Price = Balances.RoundCents(price / grams),
                Note = null,
            }
            : null;
    }

    /// <summary>
    /// The weight needs a decimal point and one space before kg, so "1 kg" and "0,5 kg" do not
    /// match.
    /// </summary>
    [GeneratedRegex(@"^([0-9]+\.[0-9]+) kg$")]
    private static partial Regex WeightNote();

    /// <summary>The line's price after its discount, times <paramref name="keep"/>;
    /// null when the line has no price.</summary>
    public static decimal? PaidPrice(ExpenseLine line, decimal keep = 1) =>
        line.Price is { } price ? Balances.RoundCents(Off(price, line) * keep) : null;

    /// <summary>The package of the product an offer or a shopping line names;
    /// null when there is none by that id.</summary>
    public static ProductPackage? PackageOf(Product product, string? id) =>
        id == null ? null : product.Packages.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// Both names are trimmed and compared ignoring case. Two nulls are equal, but a null never
    /// equals an empty or blank name.
    /// </summary>
    private static bool SameName(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The one offer of this company under this name (case and surrounding
    /// space free); null when there is none or more than one.</summary>
    public static ProductOffer? Match(string name, string company, IEnumerable<ProductOffer> offers)
    {
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(company)) return null;
        var matched = offers.Where(o => SameName(o.Company, company) && SameName(o.ArticleName, name))
            .Take(2).ToList();
        return matched.Count == 1 ? matched[0] : null;
    }

    /// <summary>The one active product whose title the name carries (case and
    /// surrounding space free), with the package the name reads as, or its only
    /// package when the name gives none. Two is no one.</summary>
    public static (Guid Product, string Package)? ByTitle(string name, IEnumerable<Product> products)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var (title, read) = FromName(name);
        var matched = products.Where(p => !p.Retired && SameName(p.Title, title)).Take(2).ToList();
        if (matched.Count != 1) return null;
        var product = matched[0];
        // The package read from the name must equal one on file in count, size and unit as
        // written, so a name reading 500g does not find a package of 0.5 kg.
        var package = read == null
            ? product.Packages.Count == 1 ? product.Packages[0] : null
            : product.Packages.FirstOrDefault(p =>
                  p.Count == read.Count && p.Size == read.Size && p.Unit == read.Unit);
        return package == null ? null : (product.Id, package.Id);
    }

    /// <summary>One choice per package of every active product, ordered by title;
    /// the packages <paramref name="company"/> has an offer for come first, with
    /// that offer. Nothing is matched when no company is given.</summary>
    public static IReadOnlyList<ProductPick> Picks(string company,
        IEnumerable<Product> products, IEnumerable<ProductOffer> offers)
    {
        // With no company nothing is matched, and every pick lands in the rest.
        var here = offers.Where(o => !string.IsNullOrWhiteSpace(company) && SameName(o.Company, company))
            .ToList();
        var found = new List<ProductPick>();
        var rest = new List<ProductPick>();
        foreach (var product in products.Where(p => !p.Retired).OrderBy(p => p.Title,
                     StringComparer.CurrentCultureIgnoreCase))
            foreach (var package in product.Packages)
            {
                // When the shop has several offers for a package, the first one listed is taken.
                var hit = here.FirstOrDefault(o => o.Product == product.Id && o.Package == package.Id);
                (hit == null ? rest : found).Add(new ProductPick(product, package, hit));
            }
        // Matched picks come first, then the rest, each part keeping title order.
        return [.. found, .. rest];
    }

    /// <summary>A price after a shop's percent off; a missing or zero percent
    /// answers the price itself.</summary>
    public static decimal AfterShop(decimal price, decimal? percent) =>
        percent is > 0 ? Balances.RoundCents(price * (1 - Math.Min(100, percent.Value) / 100))
                       : price;

    /// <summary>The offer of the product that is cheapest per unit of its package,
    /// the package, and that price per unit; offers in another currency are left
    /// out. <paramref name="shopOff"/> gives each shop's percent off. Null when no
    /// offer prices it.</summary>
    public static (ProductOffer Offer, ProductPackage Package, decimal PerUnit)? Cheapest(
        Product product, IEnumerable<ProductOffer> offers, string currency,
        Func<string, decimal?>? shopOff = null)
    {
        (ProductOffer, ProductPackage, decimal)? best = null;
        foreach (var offer in offers.Where(o => o.Product == product.Id))
        {
            // An offer with no currency is counted in any currency.
            if (offer.Currency is { Length: > 0 } c
                && !string.Equals(c, currency, StringComparison.OrdinalIgnoreCase)) continue;
            if (offer.Price is not { } price) continue;
            var off = AfterShop(price, shopOff?.Invoke(offer.Company));
            if (PackageOf(product, offer.Package) is not { } package) continue;
            if (UnitPrice(off, package) is not { } perUnit) continue;
            // Only a strictly lower price replaces the best, so among equal unit prices the first
            // offer listed wins.
            if (best == null || perUnit < best.Value.Item3) best = (offer, package, perUnit);
        }
        return best;
    }

    /// <summary>The title and package a bought name denotes, read from the last
    /// size in the name ("500g", "500 g", "4x250g", "4 x 250g"), an approximate
    /// weight ("ca. 1kg") or a count of pieces ("(6x)"). The package is null
    /// when the name gives none.</summary>
    public static (string Title, ProductPackage? Package) FromName(string name)
    {
        // Words are split on the space character only.
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        // A size written apart from its unit ("500 g") is joined into one word,
        // so it reads like any other spelling.
        for (var i = words.Count - 1; i > 0; i--)
            if (ParseUnit(words[i].ToLowerInvariant()) is { } unit and not ProductUnit.Piece
                && SizePattern().IsMatch(words[i - 1] + words[i]))
            {
                // Example: "Milk 1,5 l" becomes "Milk 1,5l".
                words[i - 1] += words[i];
                words.RemoveAt(i);
            }
        // The last word that reads as a size, with a count before it ("4 x 250g");
        // never an approximate one marked "ca.".
        for (var i = words.Count - 1; i >= 0; i--)
        {
            var match = SizePattern().Match(words[i]);
            // A size marked approximate is skipped, whether "ca." stands apart or is joined to the
            // word, and the search goes on to earlier words.
            if (!match.Success || words[i].Contains("ca.", StringComparison.OrdinalIgnoreCase)
                || i > 0 && words[i - 1].EndsWith("ca.", StringComparison.OrdinalIgnoreCase)) continue;
            if (ParseUnit(match.Groups["unit"].Value) is not { } unit) continue;
            var count = match.Groups["count"].Success
                ? int.Parse(match.Groups["count"].Value, System.Globalization.CultureInfo.InvariantCulture)
                : 1;
            // A decimal comma reads as a point, so "1,5l" is 1.5 l.
            var size = decimal.Parse(match.Groups["size"].Value.Replace(',', '.'),
                System.Globalization.CultureInfo.InvariantCulture);
            var from = i;
            // Only plain digits count as the count before "x", with no sign or spaces. Example: "4
            // x 250g" is four of 250 g, and the title drops all three words.
            if (!match.Groups["count"].Success && i >= 2 && words[i - 1] is "x" or "X" or "×"
                && int.TryParse(words[i - 2], System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out var taken))
            {
                count = taken;
                from = i - 2;
            }

            // None of a size, or a size of nothing, is no size. A dash or a label
            // ending in a colon just before the size goes with it.
            if (count < 1 || size <= 0) continue;
            // Example: "Quark Inhalt: 250g" gives the title "Quark".
            while (from > 0 && (words[from - 1] is "-" or "–" || words[from - 1].EndsWith(':')))
                from--;
            // Words after the size stay in the title, so "Butter 250g mild" gives "Butter mild".
            var title = string.Join(' ', words.Where((_, j) => j < from || j > i));
            // A name that is only a size keeps the whole name as its title. The package has empty
            // ids and only describes a size.
            return (title.Length > 0 ? title : name.Trim(), new ProductPackage("", count, size, unit, ""));
        }
        var weighed = WeighedNamePattern().Match(name.Trim());
        // This is tried only when no exact size was found, and the part before the weight must not
        // be empty.
        if (weighed is { Success: true } && weighed.Groups[1].Value.Trim().Length > 0)
            return (weighed.Groups[1].Value.Trim(), null);
        // A count of pieces in brackets ("(6x)"); a single piece is no package.
        for (var i = words.Count - 1; i >= 0; i--)
        {
            var match = PiecesPattern().Match(words[i]);
            // "(1x)" is no package and stays in the title.
            if (match is { Success: true }
                && int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) is var count && count > 1)
                return (string.Join(' ', words.Where((_, j) => j != i)),
                    new ProductPackage("", count, 1, ProductUnit.Piece, ""));
        }
        return (name.Trim(), null);
    }

    [GeneratedRegex(@"^(?:(?<count>[0-9]+)[xX×])?(?<size>[0-9]+(?:[.,][0-9]+)?)(?<unit>kg|g|ml|cl|l)$", RegexOptions.IgnoreCase)]
    private static partial Regex SizePattern();

    /// <summary>An approximate weight closing a name: "ca. 1kg" or "Po.ca. 500 g".</summary>
    [GeneratedRegex(@"^(.*?)\s*(?:Po\.)?ca\.\s*[0-9]+(?:[.,][0-9]+)?\s*(?:kg|g)$", RegexOptions.IgnoreCase)]
    private static partial Regex WeighedNamePattern();

    /// <summary>A count of pieces in brackets: "(6x)".</summary>
    [GeneratedRegex(@"^\(([0-9]+)[xX×]\)$")]
    private static partial Regex PiecesPattern();

    /// <summary>The offers a receipt's priced lines give their articles at its shop,
    /// one per product and package, the last line listed for it winning. A package
    /// the shop has no offer for gets a new one; an existing offer is updated unless
    /// the receipt is older than it or tells nothing new. A weighed line is priced
    /// through its package in <paramref name="products"/> and left out when that
    /// package is not found there.</summary>
    public static IReadOnlyList<OfferUpdate> OfferUpdates(string company, string day,
        string? currency, IEnumerable<ExpenseLine> items,
        IEnumerable<ProductOffer> offers, IEnumerable<Product>? products = null)
    {
        if (string.IsNullOrWhiteSpace(company) || string.IsNullOrWhiteSpace(day)) return [];
        var seller = company.Trim();
        var bought = offers.Where(o => SameName(o.Company, seller)).ToList();
        var newest = new Dictionary<(Guid Product, string Package), ExpenseLine>();
        // Without products no weighed line can be priced.
        List<Product> shelf = products != null ? [.. products] : [];
        // Only lines with a product, a package id and a price count. A later line for the same
        // product and package replaces an earlier one.
        foreach (var line in items)
            if (line.Product is { } product && line.Package is { Length: > 0 } package && line.Price is not null)
                // In the order the receipt is kept, so the cent that is told is
                // the last one the receipt lists, a weighed purchase included.
                newest[(product, package)] = line;
        var updates = new List<OfferUpdate>();
        foreach (var ((product, package), line) in newest)
        {
            // The package as the catalogue holds it.
            var catalogPackage = shelf.FirstOrDefault(p => p.Id == product) is { } catalogued
                ? PackageOf(catalogued, package) : null;
            if (Weighed(line) != null && catalogPackage == null) continue;
            // A line that was not weighed is priced as listed even when its package is not in the
            // catalogue.
            if (PackagePrice(line, catalogPackage) is not { } price) continue;
            var existing = bought.FirstOrDefault(o => o.Product == product && o.Package == package);
            if (existing == null)
                updates.Add(new OfferUpdate(null, product, package, seller,
                    line.Name.Trim(), price, currency, day));
            else if (existing.Seen is not { } seen || string.CompareOrdinal(day, seen) >= 0)
            {
                // A missing and an empty currency count as the same.
                var sameCurrency = string.Equals(existing.Currency ?? "", currency ?? "",
                    StringComparison.OrdinalIgnoreCase);
                // A later day with the same price is still written, so the offer records when it
                // was last seen.
                if (existing.Price == price && sameCurrency && existing.Seen == day) continue;
                // The offer keeps its article name; the line's name only fills in a missing one.
                var name = existing.ArticleName.Length > 0 ? existing.ArticleName : line.Name.Trim();
                // A line without a currency keeps the offer's.
                updates.Add(new OfferUpdate(
                    existing, product, package, existing.Company, name, price,
                    currency ?? existing.Currency, day));
            }
        }
        return updates;
    }

    /// <summary>The product <paramref name="from"/> merged into <paramref name="into"/>:
    /// its packages join the other's list, one of the same size being reused, and
    /// its offers are pointed at them. An offer whose shop already has one for that
    /// package is folded into it, the newer price winning, and is given back as
    /// removed, as is an offer whose package could not be moved.</summary>
    public static ProductMerge Merge(Product from, Product into, IEnumerable<ProductOffer> offers)
    {
        // This is a copy, so into's own list is not changed.
        var packages = into.Packages.ToList();
        var repointed = new Dictionary<string, string>();
        foreach (var package in from.Packages)
        {
            // Packages match on count, size and unit as written, so 500 g and 0.5 kg stay two
            // packages.
            var target = packages.FirstOrDefault(p =>
                p.Count == package.Count && p.Size == package.Size && p.Unit == package.Unit);
            if (target == null)
            {
                // A new package whose id is already taken in into gets from's id appended as 32
                // hex digits, so ids stay unique in the merged list.
                var id = packages.Any(p => p.Id == package.Id) ? $"{package.Id}-{from.Id:N}" : package.Id;
                target = package with { Id = id };
                packages.Add(target);
            }
            repointed[package.Id] = target.Id;
        }
        // Into's own fields win, and from's only fill in blank or missing ones.
        var merged = into with
        {
            Packages = packages,
            Group = into.Group.Length > 0 ? into.Group : from.Group,
            Category = into.Category ?? from.Category,
            AreaTitle = into.AreaTitle ?? from.AreaTitle,
            Note = into.Note.Length > 0 ? into.Note : from.Note,
        };
        var now = offers.ToList();
        // This list grows with each moved offer, so a second offer of one shop for the same
        // package folds into the first one moved instead of also being moved.
        var own = now.Where(o => o.Product == into.Id).ToList();
        var kept = new List<ProductOffer>();
        var final = new Dictionary<Guid, ProductOffer>();
        var unmoved = new List<Guid>();
        foreach (var offer in now.Where(o => o.Product == from.Id))
        {
            // An offer whose package is not one of from's packages cannot be moved and is given
            // back as removed.
            if (!repointed.TryGetValue(offer.Package, out var package)) { unmoved.Add(offer.Id); continue; }
            var existing = own.FirstOrDefault(o => o.Package == package && SameName(o.Company, offer.Company));
            if (existing == null)
            {
                var pointed = offer with { Product = into.Id, Package = package };
                kept.Add(pointed);
                own.Add(pointed);
                continue;
            }
            // The folded offer is always removed, whatever survives of it.
            unmoved.Add(offer.Id);
            // The folded offer's price, currency and day replace the survivor's only when it has a
            // price and the survivor has none or was seen on a later day. Days compare as ordinal
            // text with a missing day read as "", so a tie keeps the survivor.
            var dearer = offer.Price.HasValue && (existing.Price is not { } c
                || string.CompareOrdinal(offer.Seen ?? "", existing.Seen ?? "") > 0);
            var fresher = dearer ? existing with { Price = offer.Price, Currency = offer.Currency, Seen = offer.Seen }
                : existing;
            var next = fresher with
            {
                ArticleName = fresher.ArticleName.Length > 0 ? fresher.ArticleName : offer.ArticleName,
            };
            // The survivor takes the place of the offer it was made from: among the
            // moved offers, or as a changed offer when it differs from the one given.
            own[own.IndexOf(existing)] = next;
            // A survivor that is itself a moved offer is replaced among the moved ones. An offer
            // of into counts as changed only while it differs by value from the one given, so
            // folding back to its old fields drops it again.
            var known = kept.FindIndex(m => m.Id == next.Id);
            if (known >= 0) kept[known] = next;
            else if (next != now.First(o => o.Id == next.Id)) final[next.Id] = next;
            else final.Remove(next.Id);
        }
        return new ProductMerge(merged, repointed, kept, [.. final.Values], unmoved);
    }
}
