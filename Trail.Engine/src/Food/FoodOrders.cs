using System.Globalization;

using Trail.Engine.Money;



namespace Trail.Engine.Food;

/// <summary>Queries over saved meal orders: their dishes, their deliveries, what is still outstanding, the index listing and the terms.</summary>
public static class FoodOrders
{
    /// <summary>Whether any portion of the order carries a price.</summary>
    public static bool HasLinePrices(MealOrder order) => order.Selections.Any(s => s.Lines.Any(l => l.Price is not null));

    /// <summary>The order's dishes, each once however many portions: the names, quantities, and the prices.</summary>
    public static IReadOnlyList<OrderDish> Dishes(MealOrder order)
    {
        List<OrderDish> dishes = [];
        dishes.AddRange(order.Selections
            .SelectMany(s => s.Lines)
            .GroupBy(l => l.MealTitle, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                // Unit price and discount come from the first priced portion only; the amount is
                // summed only when some portion is priced, otherwise it stays null rather than
                // zero.
                OrderLine? priced = g.FirstOrDefault(l => l.Price is not null);
                return new OrderDish(g.First().MealTitle, g.Sum(FoodBoard.Quantity), priced?.Price, priced?.Discount,
                    g.Any(l => l.Price is not null) ? g.Sum(FoodBoard.LineAmount) : null);
            }));
        return dishes;
    }

    /// <summary>The order's VAT: the amount the receipt states, or else the share of the total that a positive rate includes.</summary>
    public static decimal? IncludedVat(MealOrder order) => order.VatAmount
        ?? (order.VatRate is decimal r and > 0 && FoodBoard.Total(order) is decimal t
            ? Math.Round(t * r / (100 + r), 2, MidpointRounding.AwayFromZero)
            : null);

    /// <summary>The deliveries that name the order.</summary>
    public static IReadOnlyList<MealDelivery> DeliveriesOf(FoodBoard board, MealOrder order)
    {
        List<MealDelivery> deliveries = [];
        deliveries.AddRange(board.Deliveries.Where(d => d.OrderTitles.Contains(order.Title, StringComparer.OrdinalIgnoreCase)));
        return deliveries;
    }

    /// <summary>Whether a delivery reported the order.</summary>
    public static bool IsDelivered(FoodBoard board, MealOrder order) => DeliveriesOf(board, order).Count > 0;

    /// <summary>What the order still owes: each of its dishes short of what its deliveries brought — excluding one delivery's own, when that one names the order, so that its own return is no debt.</summary>
    public static IReadOnlyList<DeliveryItem> Outstanding(FoodBoard board, MealOrder order, string? except = null)
    {
        // Delivered quantities are summed per dish name ignoring case, matching how Dishes groups
        // the order's lines, so both sides key alike.
        Dictionary<string, decimal> brought = DeliveriesOf(board, order).Where(d => d.Path != except).SelectMany(d => d.Items)
            .GroupBy(i => i.MealTitle, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Sum(i => i.Quantity), StringComparer.OrdinalIgnoreCase);
        List<DeliveryItem> unarrived = [];
        // Dishes with nothing delivered subtract zero; dishes delivered in full or beyond are
        // dropped, so overdelivery never shows as negative debt.
        unarrived.AddRange(Dishes(order).Select(d => new DeliveryItem(d.MealTitle, d.Quantity - brought.GetValueOrDefault(d.MealTitle)))
            .Where(i => i.Quantity > 0));
        return unarrived;
    }

    /// <summary>The orders the filter selects, sorted by the chosen key; those without a key follow last.</summary>
    public static IReadOnlyList<MealOrder> List(FoodBoard board, OrderFilter filter)
    {
        string words = filter.Search.Trim();
        CompareInfo compare = CultureInfo.CurrentCulture.CompareInfo;
        // Matching ignores case and accents in the current culture, so the search is
        // culture-sensitive, unlike the ordinal company and year filters.
        bool read(string? text) => text is not null && compare.IndexOf(text, words, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
        List<MealOrder> chosen = board.Orders
            .Where(o => words.Length == 0 || read(o.CompanyTitle) || read(o.Number) || read(o.Title)
                || o.Selections.Any(s => read(s.PersonTitle) || s.Lines.Any(l => read(l.MealTitle))))
            .Where(o => filter.Company.Length == 0 || string.Equals(o.CompanyTitle, filter.Company, StringComparison.OrdinalIgnoreCase))
            .Where(o => filter.Year.Length == 0 || (o.OrderDate ?? "").StartsWith(filter.Year, StringComparison.Ordinal))
            .Where(o => !filter.Undelivered || !IsDelivered(board, o))
            .ToList();
        static IComparable? key(MealOrder o, OrderSort sort) => sort switch
        {
            OrderSort.DeliveryDate => o.DeliveryDate,
            OrderSort.Supplier => o.CompanyTitle?.ToLowerInvariant(),
            OrderSort.Total => FoodBoard.Total(o),
            _ => o.OrderDate,
        };
        IEnumerable<MealOrder> keyed = chosen.Where(o => key(o, filter.Sort) is not null);
        IOrderedEnumerable<MealOrder> ordered = filter.Descending
            ? keyed.OrderByDescending(o => key(o, filter.Sort)).ThenByDescending(o => o.OrderDate, StringComparer.Ordinal)
            : keyed.OrderBy(o => key(o, filter.Sort)).ThenBy(o => o.OrderDate, StringComparer.Ordinal);
        List<MealOrder> result = [];
        result.AddRange(ordered);
        // Orders whose sort key is null are appended after the sorted ones, in filter order and
        // regardless of Descending, so a missing date or total never mixes into the ranked part.
        result.AddRange(chosen.Where(o => key(o, filter.Sort) is null));
        return result;
    }

    /// <summary>The years the register holds, newest first — for the index's year filter.</summary>
    public static IReadOnlyList<string> Years(FoodBoard board)
    {
        List<string> years = [];
        // Only dates of at least four characters contribute a year; ordinal descending order puts
        // the newest first for four-digit years.
        years.AddRange(board.Orders.Select(o => o.OrderDate is { Length: >= 4 } d ? d[..4] : null).OfType<string>().Distinct().OrderDescending(StringComparer.Ordinal));
        return years;
    }

    /// <summary>The terms a person's portions come to: the shipping (free once the portions reach the threshold) and the discount table read with the ordered count — none, when no terms are given.</summary>
    public static OrderTerms Terms(CompanyTerms? terms, decimal portions, decimal? subtotal)
    {
        if (terms is null)
        {
            return new(null, null, null);
        }

        // A free-shipping threshold only applies when set; without one the fee stands whatever the
        // count, and a null fee stays null.
        decimal? shipping = terms.FreeShippingFrom is { } floor && portions >= floor ? 0 : terms.ShippingFee;
        // The rung used is the highest one whose From the portions reach; 12 portions against
        // rungs at 5 and 10 take the 10 rung. No rung reached means no discount.
        DiscountRung? rung = terms.DiscountTable.Where(r => portions >= r.From).MaxBy(r => r.From);
        // The discount needs both a rung and a subtotal; either missing gives null rather than
        // zero. 200.00 at 7.5 percent rounds to 15.00.
        decimal? discount = rung is null || subtotal is not { } fixedCost ? null : Math.Round(fixedCost * rung.Percent / 100, 2, MidpointRounding.AwayFromZero);
        return new(terms.Currency, shipping, discount);
    }

    /// <summary>An order's title: its date and its number joined by a hyphen.</summary>
    public static string Title(string orderDate, string number) => orderDate + "-" + number.Trim();

    /// <summary>A delivery's title: its date, or the date with the next free suffix <c>-2</c>, <c>-3</c>, … when the day is already taken.</summary>
    public static string DeliveryTitle(FoodBoard board, string date)
    {
        if (!board.Deliveries.Any(d => d.Title == date))
        {
            return date;
        }

        int next = 2;
        // Suffixes start at 2 and take the first free number, so a gap left by a removed delivery
        // is reused.
        while (board.Deliveries.Any(d => d.Title == $"{date}-{next}"))
        {
            next++;
        }

        return $"{date}-{next}";
    }

    /// <summary>The orders that name the given company or person, newest first.</summary>
    public static IReadOnlyList<MealOrder> Naming(FoodBoard board, string title)
    {
        List<MealOrder> named = [];
        named.AddRange(board.Orders.Where(o => string.Equals(o.CompanyTitle, title, StringComparison.OrdinalIgnoreCase)
            || o.Selections.Any(s => string.Equals(s.PersonTitle, title, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(o => o.OrderDate, StringComparer.Ordinal));
        return named;
    }

    /// <summary>An order as a purchase: its dishes, amounts and delivery status, so the money views tally it.</summary>
    public static Purchase AsPurchase(FoodBoard board, MealOrder order, string category)
    {
        IReadOnlyList<MealDelivery> received = DeliveriesOf(board, order);
        return new()
        {
            Title = order.Title,
            Reference = order.Number ?? "",
            CompanyTitle = order.CompanyTitle,
            Category = category,
            Status = received.Count > 0 ? PurchaseStatus.Delivered : PurchaseStatus.Ordered,
            Date = order.OrderDate,
            DeliveryDate = received.Select(b => b.DeliveryDate).OfType<string>().DefaultIfEmpty(order.DeliveryDate).Max(StringComparer.Ordinal),
            Amount = FoodBoard.Total(order),
            Currency = order.PriceCurrency ?? board.CompanyTitled(order.CompanyTitle)?.Currency,
            Discount = order.Discount,
            Shipping = order.Shipping,
            VatRate = order.VatRate,
            VatAmount = order.VatAmount,
            Items = [..Dishes(order).Select(d =>
                new ExpenseLine { Name = d.MealTitle, Price = d.UnitPrice, Quantity = (int)Math.Max(1, Math.Round(d.Quantity)), Discount = d.Discount })],
        };
    }
}

