using System.Globalization;
using System.Text.RegularExpressions;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Trail.Engine.Money;

/// Items and amounts from the text of a retailer's receipt. Each seller
/// prints its receipt as a table whose columns must be found before the
/// rows mean anything - their positions differ between retailers.
public static partial class ReceiptReader
{
    /// The words of the receipt, one row of them to a line from top to
    /// bottom, left to right. Kept apart from `Read` so the reading can
    /// be tested without writing a PDF.
    public static IReadOnlyList<IReadOnlyList<ReceiptWord>> Lines(byte[] pdf)
    {
        var lines = new List<IReadOnlyList<ReceiptWord>>();
        using var document = PdfDocument.Open(pdf);
        foreach (var page in document.GetPages())
        {
            var line = new List<(double Bottom, ReceiptWord Word)>();
            foreach (var word in page.GetWords().OrderByDescending(w => w.BoundingBox.Bottom).ThenBy(w => w.BoundingBox.Left))
            {
                // PdfPig reports coordinates from the page's bottom, so sorting by descending
                // Bottom reads top to bottom. A word more than 2 points off the first word of the
                // line starts a new line; the first word is the anchor, so a line never drifts by
                // small steps.
                if (line.Count > 0 && Math.Abs(line[0].Bottom - word.BoundingBox.Bottom) > 2)
                {
                    // Within a line the words are put back in left-to-right order, because the
                    // sort above grouped them by height first.
                    lines.Add(line.Select(w => w.Word).OrderBy(w => w.X).ToList());
                    line.Clear();
                }
                line.Add((word.BoundingBox.Bottom, new ReceiptWord(word.Text, word.BoundingBox.Left)));
            }
            // The last line of each page is flushed here, so lines never run across a page break.
            if (line.Count > 0)
                lines.Add(line.Select(w => w.Word).OrderBy(w => w.X).ToList());
        }
        return lines;
    }

    /// What the receipt buys. Each seller prints its own form - the
    /// columns sit in different places and sometimes share a name -
    /// so each has its own reading, and the first to recognize the
    /// document is the one to use.
    public static ReceiptDraft Read(IReadOnlyList<IReadOnlyList<ReceiptWord>> lines) =>
        Coop(lines) ?? Migros(lines) ?? Zooplus(lines) ?? DigitecGalaxus(lines);

    private static ReceiptDraft? Coop(IReadOnlyList<IReadOnlyList<ReceiptWord>> lines)
    {
        if (!lines.Any(l => l.Any(w => w.Text.Equals("COOP", StringComparison.OrdinalIgnoreCase))))
            return null;

        // The columns are headed `Artikel | Menge | Preis | Total`,
        // each head's left edge the left edge of its column.
        var head = lines.Select((l, i) => (Line: l, I: i))
            .FirstOrDefault(x => x.Line.Count >= 4 && x.Line[0].Text == "Artikel"
                && Has(x.Line, "Menge") && Has(x.Line, "Preis") && Has(x.Line, "Total"));
        if (head.Line is null) return null;

        // Words left of the first number column make up the name.
        var columns = head.Line.Skip(1).Select(w => (w.Text, w.X)).ToList();
        // Anything at least 8 points left of the first number column's heading counts as name; a
        // number in the name, such as a pack size, stays in the name if it sits further left.
        var nameEnd = columns[0].X - 8;

        var items = new List<ExpenseLine>();
        decimal discount = 0;
        decimal? total = null;
        foreach (var line in lines.Skip(head.I + 1))
        {
            if (line[0].Text == "Total")
            {
                // The last number on the line is taken, so a label or count before the amount is
                // ignored.
                total = line.Select(w => Number(w.Text)).LastOrDefault(n => n.HasValue);
                break;
            }

            // Partitioning by header x's does not work: the `Total`
            // column's header starts at roughly the x where the weighed
            // middle line's price `10.90` starts, so `Artikel | {Menge,
            // Preis, Total}` as three half-open ranges pulls `10.90` into
            // Total. Column-to-column belonging by midpoint keeps Total
            // and Gespart apart anyway.
            string Column(double x)
            {
                // A word belongs to the column whose heading is nearest on the left of the
                // midpoint between two headings. With headings at 300 and 360, a word at 329 goes
                // to the first and one at 330 to the second.
                for (var i = 0; i < columns.Count - 1; i++)
                    if (x < (columns[i].X + columns[i + 1].X) / 2) return columns[i].Text;
                return columns[^1].Text;
            }

            var name = string.Join(' ', line.Where(w => w.X < nameEnd).Select(w => w.Text)).Trim();
            var cells = line.Where(w => w.X >= nameEnd)
                .Select(w => (Column(w.X), Number(w.Text)))
                .Where(f => f.Item2.HasValue)
                .GroupBy(f => f.Item1)
                .ToDictionary(g => g.Key, g => g.First().Item2!.Value);
            cells.TryGetValue("Total", out var amount);
            // A line with an amount but no quantity is not an item. Only a negative amount counts,
            // and it is added to the discount as a positive sum.
            if (!cells.TryGetValue("Menge", out var quantity))
            {
                // `DPT flüssige Rückgabe` is a refund already in the
                // total, with no price of its own.
                if (cells.ContainsKey("Total") && amount < 0)
                    discount += -amount;
                continue;
            }

            // A row with no name, price or line total is skipped rather than made into a
            // half-filled item.
            if (name.Length == 0 || !cells.TryGetValue("Preis", out var price) || !cells.ContainsKey("Total"))
                continue;

            // Only a whole quantity of at least 1 is a count of items. 0.5 or 1.25 is read as a
            // weight, so the price per kilogram is worked out from the printed price.
            var whole = quantity == Math.Floor(quantity) && quantity >= 1;
            var item = whole
                ? Item(name, (int)quantity, price, amount)
                : Weighed(name, quantity, Ledger.Balances.RoundCents(price / quantity), price, amount);

            // The same whole item in two places on the receipt is one
            // line bought several times, not two lines.
            if (whole)
            {
                // Lines are merged only if they are counted items (no weight in Amount) with the
                // same name, price and discount. A weighed line is never merged.
                var index = items.FindIndex(i => i.Amount is null && i.Name == name
                    && i.Price == price && i.Discount == item.Discount);
                if (index >= 0)
                {
                    items[index] = items[index] with { Quantity = items[index].Quantity + item.Quantity };
                    continue;
                }
            }
            items.Add(item);
        }
        if (items.Count == 0) return null;

        // The first word shaped like a date anywhere on the receipt is taken, wherever it sits.
        var date = lines.SelectMany(l => l).Select(w => DayPattern().Match(w.Text)).FirstOrDefault(m => m.Success);
        return Draft(items, discount, total) with
        {
            Seller = "Coop",
            Delivered = true,
            Date = date is null ? null : $"20{date.Groups[3].Value}-{date.Groups[2].Value}-{date.Groups[1].Value}",
            Reference = lines.SelectMany(l => l).FirstOrDefault(w => w.Text.Length >= 20 && w.Text.All(char.IsAsciiDigit))?.Text ?? "",
        };
    }

    /// Migros heads its columns `Artikelbezeichnung | Menge | Preis |
    /// Total` and lays them out like Coop: a number on a line belongs
    /// to the column whose header sits nearest to its x-edge.
    private static ReceiptDraft? Migros(IReadOnlyList<IReadOnlyList<ReceiptWord>> lines)
    {
        if (!lines.Any(l => l.Any(w => w.Text.Equals("MIGROS", StringComparison.OrdinalIgnoreCase))))
            return null;

        var head = lines.Select((l, i) => (Line: l, I: i))
            .FirstOrDefault(x => x.Line.Count >= 4 && x.Line[0].Text == "Artikelbezeichnung"
                && Has(x.Line, "Menge") && Has(x.Line, "Preis") && Has(x.Line, "Total"));
        if (head.Line is null) return null;

        var columns = head.Line.Skip(1).Select(w => (w.Text, w.X)).ToList();
        var nameEnd = columns[0].X - 8;

        var items = new List<ExpenseLine>();
        decimal discount = 0;
        decimal? total = null;
        foreach (var line in lines.Skip(head.I + 1))
        {
            if (line[0].Text == "Total")
            {
                total = line.Select(w => Number(w.Text)).LastOrDefault(n => n.HasValue);
                break;
            }

            // `Rundungsvorteil 0.01-` trails a minus sign on the amount
            // itself - a rounding perk, so the total reads smaller.
            if (line[0].Text == "Rundungsvorteil")
            {
                // The trailing minus is moved to the front so Number can parse it: `0.01-` becomes
                // `-0.01`. Subtracting the negative value then adds 0.01 to the discount.
                var perk = line.Select(w => Number(w.Text.EndsWith('-')
                    ? "-" + w.Text[..^1] : w.Text)).LastOrDefault(n => n.HasValue);
                if (perk.HasValue) discount -= perk.Value;
                continue;
            }

            string Column(double x)
            {
                for (var i = 0; i < columns.Count - 1; i++)
                    if (x < (columns[i].X + columns[i + 1].X) / 2) return columns[i].Text;
                return columns[^1].Text;
            }

            var name = string.Join(' ', line.Where(w => w.X < nameEnd).Select(w => w.Text)).Trim();
            var cells = line.Where(w => w.X >= nameEnd)
                .Select(w => { var c = Column(w.X); return c == "Menge" && int.TryParse(w.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? (c, n) : (c, Number(w.Text)); })
                .Where(f => f.Item2.HasValue && f.Item1 != "#")
                .GroupBy(f => f.Item1)
                .ToDictionary(g => g.Key, g => g.First().Item2!.Value);

            if (name.Length == 0 || !cells.TryGetValue("Menge", out var quantity)
                || !cells.TryGetValue("Preis", out var price) || !cells.TryGetValue("Total", out var amount))
                continue;
            cells.TryGetValue("Gespart", out var saved);

            var whole = quantity == Math.Floor(quantity) && quantity >= 1;
            var item = whole
                ? Item(name, (int)quantity, price, amount)
                : Weighed(name, quantity, price, amount + saved, amount);

            if (whole)
            {
                var index = items.FindIndex(i => i.Amount is null && i.Name == name
                    && i.Price == price && i.Discount == item.Discount);
                if (index >= 0)
                {
                    items[index] = items[index] with { Quantity = items[index].Quantity + item.Quantity };
                    continue;
                }
            }
            items.Add(item);
        }
        if (items.Count == 0) return null;

        var date = lines.SelectMany(l => l).Select(w => FullDayPattern().Match(w.Text)).FirstOrDefault(m => m.Success);
        return Draft(items, discount, total) with
        {
            Seller = "Migros",
            Delivered = true,
            Date = date is null ? null : $"{date.Groups[3].Value}-{date.Groups[2].Value}-{date.Groups[1].Value}",
            Reference = lines.SelectMany(l => l).FirstOrDefault(w => w.Text.Length >= 20 && w.Text.All(char.IsAsciiDigit))?.Text ?? "",
        };
    }

    private static ReceiptDraft? Zooplus(IReadOnlyList<IReadOnlyList<ReceiptWord>> lines)
    {
        if (!lines.Any(l => l.Any(w => w.Text.StartsWith("zooplus", StringComparison.OrdinalIgnoreCase))))
            return null;

        // `Menge Artikel Einzelpreis [Rabatt] Mehrwertsteuer Summe`:
        // an article wraps over several lines, so an amount line
        // either starts a new article (another Menge) or belongs to
        // the one above.
        bool IsHead(IReadOnlyList<ReceiptWord> l) =>
            l.Count >= 4 && l[0].Text == "Menge" && Has(l, "Artikel") && Has(l, "Einzelpreis");
        // A receipt that names the seller but has no item table is left to the readers that
        // follow.
        if (!lines.Any(IsHead)) return null;

        var items = new List<ExpenseLine>();
        decimal discount = 0;
        ReceiptWord? article = null, prices = null;
        int? last = null;
        foreach (var line in lines)
        {
            if (IsHead(line))
            {
                article = line.First(w => w.Text == "Artikel");
                prices = line.First(w => w.Text == "Einzelpreis");
                // Each page repeats the heading, and a new heading ends any name continuation from
                // the page before.
                last = null;
                continue;
            }
            if (article is null || prices is null) continue;

            if (line.Any(w => w.Text is "Rechnungsbetrag" or "Seite")
                || line[0].Text.StartsWith("zooplus", StringComparison.OrdinalIgnoreCase))
            {
                // The footer ends the table.
                article = null; prices = null;
                continue;
            }

            // Columns are found from the heading positions, with a 2-point slack to allow for
            // small shifts in the printing.
            var name = string.Join(' ', line.Where(w => w.X >= article.X - 2 && w.X < prices.X - 2).Select(w => w.Text)).Trim();
            var amounts = line.Where(w => w.X >= prices.X - 2).Select(w => Amount(w.Text)).OfType<decimal>().ToList();
            int n;
            // A quantity counts only if it is left of the Artikel column and is a positive plain
            // integer. Any other line counts as a continuation.
            int count = line[0].X < article.X - 2 && int.TryParse(line[0].Text, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n > 0
                ? n : 0;

            if (count == 0)
            {
                // A continuation, but only of an article - a stray amount
                // under the price column must not rename the last one.
                if (last is { } index && name.Length > 0 && amounts.Count == 0)
                    items[index] = items[index] with { Name = items[index].Name + " " + name };
                else
                    last = null;
                continue;
            }

            last = null;
            // A line with a count and one negative amount adds to the discount, not to the items.
            if (amounts.Count == 1 && amounts[0] < 0)
            {
                // A lone negative amount is a voucher, and a voucher is money back.
                discount += -amounts[0];
            }
            else if (amounts.Count >= 2 && name.Length > 0)
            {
                // The first amount is the unit price. The second is taken as the line total, which
                // assumes the optional Rabatt column holds no amount on that line.
                items.Add(Item(name, count, amounts[0], amounts[1]));
                last = items.Count - 1;
            }
        }
        if (items.Count == 0) return null;

        // Only the first amount on a Rechnungsbetrag line is used. A total of zero, or no total at
        // all, is treated as unknown and becomes null.
        var rows = lines.Where(l => Has(l, "Rechnungsbetrag")).Select(l => l.Select(w => Amount(w.Text)).OfType<decimal>().FirstOrDefault()).ToList();
        var date = FullDayPattern().Match(Field("Bestelldatum") ?? "");

        string? Field(string label)
        {
            var line = lines.FirstOrDefault(l => l.Count > 0 && l.Any(w => w.Text == label));
            // The value of a field is the last word on the line where its label appears.
            return line?[^1].Text;
        }
        return Draft(items, discount, rows.FirstOrDefault() is var t && t != 0 ? t : null) with
        {
            Seller = "Zooplus",
            Date = date.Success ? $"{date.Groups[3].Value}-{date.Groups[2].Value}-{date.Groups[1].Value}" : null,
            Reference = Field("Referenznummer") ?? "",
        };
    }

    /// Digitec and Galaxus print the same form: `Beschreibung |
    /// Artikelnummer | Garantie | Menge | Einzelpreis | MwSt. |
    /// Total`. The name wraps over several lines; those carrying the
    /// amounts are the ones that count, the rest only continue them.
    private static ReceiptDraft? DigitecGalaxus(IReadOnlyList<IReadOnlyList<ReceiptWord>> lines)
    {
        // Digitec and Galaxus are recognized by the two words printed side by side at the start of
        // a line. Which of the two it is comes from the web address on the receipt.
        if (!lines.Any(l => l.Count > 1 && l[0].Text == "Digitec" && l[1].Text == "Galaxus"))
            return null;

        bool IsHead(IReadOnlyList<ReceiptWord> l) =>
            l.Count >= 5 && l[0].Text == "Beschreibung" && Has(l, "Artikelnummer") && Has(l, "Menge");
        if (!lines.Any(IsHead)) return null;

        var items = new List<ExpenseLine>();
        ReceiptWord? number = null, quantity = null, tax = null;
        int? last = null;
        foreach (var line in lines)
        {
            if (IsHead(line))
            {
                number = line.First(w => w.Text == "Artikelnummer");
                quantity = line.First(w => w.Text == "Menge");
                tax = line.FirstOrDefault(w => w.Text == "MwSt.");
                last = null;
                continue;
            }
            if (number is null || quantity is null) continue;

            // The totals line ends the table - `Lieferungen` sets it
            // apart from the item rows above.
            if (Has(line, "Total") && Has(line, "Lieferungen"))
                break;

            var name = string.Join(' ', line.Where(w => w.X < number.X - 2)
                .Select(w => w.Text).Where(t => !FootnotePattern().IsMatch(t))).Trim();
            // Amounts are read right of the MwSt. heading, or right of Menge when there is no
            // MwSt. heading.
            var amounts = line.Where(w => w.X > (tax?.X ?? quantity.X))
                .Select(w => Number(w.Text)).OfType<decimal>().ToList();
            var count = line.Where(w => w.X >= quantity.X - 5 && w.X < (tax?.X ?? quantity.X) - 2)
                .Select(w => int.TryParse(w.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0)
                .FirstOrDefault(n => n > 0);

            if (count > 0 && amounts.Count >= 4 && name.Length > 0)
            {
                // amounts[1] is the unit price and amounts[3] is the line total; the other
                // positions hold values not used here. A row with fewer than four amounts is not
                // an item.
                items.Add(Item(name, count, amounts[1], amounts[3]));
                last = items.Count - 1;
            }
            else if (line.Any(w => w.Text == "Garantie"))
            {
                // A warranty line ends the name above.
                last = null;
            }
            else if (last is { } index && name.Length > 0 && amounts.Count == 0)
            {
                items[index] = items[index] with { Name = items[index].Name + " " + name };
            }
            else last = null;
        }
        if (items.Count == 0) return null;

        var totals = lines.Where(l => Has(l, "Total") && Has(l, "Lieferungen"))
            .Select(l => l.Select(w => Number(w.Text)).LastOrDefault(n => n.HasValue))
            .FirstOrDefault();
        // The order reference is the second word on the first line that begins with
        // `Auftragsbest`.
        var order = lines.FirstOrDefault(l => l.Count > 1 && l[0].Text.StartsWith("Auftragsbest", StringComparison.Ordinal));
        var invoiced = lines.FirstOrDefault(l => Has(l, "Rechnungsdatum"));
        var date = invoiced is null
            ? null
            : invoiced.Select(w => FullDayPattern().Match(w.Text)).FirstOrDefault(m => m.Success);
        var seller = lines.SelectMany(l => l).FirstOrDefault(w => w.Text.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            ?.Text.ToLowerInvariant() ?? "";

        // A discount is always 0 here; any reduction shows up only in each line's percentage.
        return Draft(items, 0, totals) with
        {
            Seller = seller.Contains("digitec", StringComparison.Ordinal) ? "Digitec" : "Galaxus",
            Date = date is null ? null : $"{date.Groups[3].Value}-{date.Groups[2].Value}-{date.Groups[1].Value}",
            Reference = order is null ? "" : order[1].Text,
        };
    }

    private static ExpenseLine Item(string name, int count, decimal price, decimal lineTotal)
    {
        // With a full price of zero or less, or when nothing was taken off, there is no discount
        // and the value is null. For example, 2 × 5.00 with a line total of 9.00 gives 10%.
        var full = price * count;
        // The ledger's discounts are a percentage; dividing by
        // 1.0000000000m drops the trailing zeros.
        decimal? discount =
            full <= 0 || lineTotal >= full ? null : Math.Round((1 - lineTotal / full) * 100, 4) / 1.0000000000m;
        return new ExpenseLine { Name = name, Price = price, Quantity = count, Discount = discount };
    }

    /// What was bought by weight - 1.6 kg of parmesan at 79.05/kg is
    /// 126.48 CHF, not 126.48 packets. The weight rides in `Amount`,
    /// so the price stays the per-kilogram one.
    private static ExpenseLine Weighed(string name, decimal kg, decimal perKg, decimal full, decimal lineTotal)
    {
        // A weighed line counts as one package of the given weight, with its price per kilogram.
        const int packages = 1;
        // The ledger's discounts are a percentage; dividing by
        // 1.0000000000m drops the trailing zeros.
        decimal? discount =
            full <= 0 || lineTotal >= full ? null : Math.Round((1 - lineTotal / full) * 100, 4) / 1.0000000000m;
        return new ExpenseLine
        {
            Name = name, Price = perKg, Quantity = 1, Discount = discount,
            Amount = kg, AmountUnit = Products.UnitCode(ProductUnit.Kilogram), Per = packages,
        };
    }

    private static ReceiptDraft Draft(List<ExpenseLine> items, decimal discount, decimal? total) => new()
    {
        Items = items, Discount = discount > 0 ? discount : null, Total = total,
        AddsUp = total == Ledger.Balances.RoundCents(items.Sum(i => Totals.LineTotal(i) ?? 0)) - discount,
    };

    private static bool Has(IReadOnlyList<ReceiptWord> line, string text) =>
        line.Any(w => w.Text == text);

    /// <summary>
    /// A decimal point is required, so a bare integer such as a quantity or article number is not
    /// read as money.
    /// </summary>
    [GeneratedRegex(@"^-?[0-9]+\.[0-9]+$")]
    private static partial Regex NumberPattern();

    private static decimal? Number(string text) =>
        NumberPattern().IsMatch(text)
        && decimal.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n)
            ? n : null;

    /// A price the way Zooplus prints it: `4.700,25`.
    [GeneratedRegex(@"^-?[0-9]{1,3}(?:\.[0-9]{3})*,[0-9]{2}$")]
    private static partial Regex AmountPattern();

    private static decimal? Amount(string text) =>
        AmountPattern().IsMatch(text)
        && decimal.TryParse(text.Replace(".", "").Replace(',', '.'), NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n)
            ? n : null;

    /// Coop dates receipts `DD.MM.YY`.
    [GeneratedRegex(@"^([0-3][0-9])\.([01][0-9])\.([0-9]{2})$")]
    private static partial Regex DayPattern();

    /// Migros, Zooplus, Digitec and Galaxus print `DD.MM.YYYY`.
    [GeneratedRegex(@"^([0-3][0-9])\.([01][0-9])\.(20[0-9]{2})$")]
    private static partial Regex FullDayPattern();

    /// A footnote mark such as `1)`.
    [GeneratedRegex(@"^[0-9]\)$")]
    private static partial Regex FootnotePattern();
}
