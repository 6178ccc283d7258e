/*
 * Builds the two document models for food orders: an invoice for one MealOrder, and a delivery
 * note that checks a MealDelivery against the orders on a FoodBoard. Both methods take their
 * labels and their date, money and count formatting from FoodDocumentWords, so they only decide
 * which facts, columns, lines and footer groups appear. An optional heading is set to null when
 * its column would add nothing.
 */
namespace Trail.Engine.Food;

using Trail.Engine.Documents;

/// <summary>
/// 식재료 문서 — 거래명세서 + 납품확인서.
/// </summary>
public static class FoodDocuments
{
    // ── 거래명세서 (FoodOrder.Invoice) ────────────────────────
    public static InvoiceModel Invoice(MealOrder order, FoodDocumentWords w)
    {
        IReadOnlyList<OrderDish> dishes = FoodOrders.Dishes(order);
        // Line prices turn on the unit-price and line-total columns and also force the quantity
        // column.
        bool priced = FoodOrders.HasLinePrices(order);
        // 수량 열 — 가격이 있거나 1개가 아닌 요리가 있을 때만 (1개짜리만 있으면 열 하나 낭비)
        bool hasQuantity = priced || dishes.Any(d => d.Quantity != 1m);

        List<InvoiceFact> facts = [];
        if (order.OrderDate is { } placed)
            facts.Add(new(w.Ordered, w.Date(placed)));
        if (order.DeliveryDate is { } expected)
            facts.Add(new(w.Expected, w.Date(expected)));

        // A discount of zero is skipped, but shipping is listed whenever it has a value, even when
        // that value is zero.
        if (order.Discount is { } discount and not 0m)
            facts.Add(new(w.Discount, w.Money(discount)));
        if (order.Shipping is { } shipping)
            facts.Add(new(w.Shipping, w.Money(shipping)));
        // w.Vat is used as a format string. When VatRate is missing, its placeholder gets an empty
        // string, and Trim removes any whitespace left at either end.
        if (FoodOrders.IncludedVat(order) is { } vat)
            facts.Add(new(string.Format(w.Vat, order.VatRate is { } rate
                ? $"{w.Count(rate)} %"
                : "").Trim(), w.Money(vat)));

        // When there is no total, Totals stays an empty list.
        decimal? total = FoodBoard.Total(order);

        var model = new InvoiceModel
        {
            DocumentLabel = w.Invoice,
            Reference     = order.Number is { Length: > 0 } n ? $"#{n}" : null,
            Counterparty  = order.CompanyTitle,
            Facts         = facts,
            Currency      = order.PriceCurrency,
            ItemHeading   = w.Dish,
            QuantityHeading  = hasQuantity ? w.Quantity : null,
            UnitPriceHeading = priced ? w.UnitPrice : null,
            LineTotalHeading = priced ? w.LineTotal : null,
            Lines = dishes.Select(d =>
            {
                // For example, a unit price of 10 with a 5 discount gives the money text followed
                // by " −5 %". A missing price gives an empty cell rather than null.
                string? unit = d.UnitPrice is { } up
                    ? w.Money(up) + (d.Discount is { } dc and not 0m
                        ? $" −{w.Count(dc)} %" : "")
                    : "";
                return new InvoiceLine(
                    d.MealTitle,
                    w.Count(d.Quantity),
                    unit,
                    d.LineTotal is { } lt ? w.Money(lt) : "");
            }).ToList(),
            Totals      = total is { } tt ? [new InvoiceTotal(w.Total, w.Money(tt))] : [],
            FooterHeading = order.Selections.Count > 0 ? w.WhoOrdered : null,
            Footer        = order.Selections.Select(s => new InvoiceGroup(
                s.PersonTitle,
                s.Lines.Select(l => FoodBoard.Quantity(l) == 1m
                    ? l.MealTitle
                    : $"{l.MealTitle} × {w.Count(FoodBoard.Quantity(l))}").ToList()
            )).ToList(),
        };
        return model;
    }

    // ── 납품확인서 (FoodOrder.DeliveryNote) ───────────────────
    // 납품분을 요리별로 합산하고, 정산된 주문을 업체별로 묶는다.
    public static InvoiceModel DeliveryNote(FoodBoard board, MealDelivery delivery,
        FoodDocumentWords w)
    {
        // 주문 제목마다 보드의 주문을 찾아 둠 — 못 찾으면 주문 없이 제목만 남음
        var settled = delivery.OrderTitles
            .Select(t => (Title: t,
                          Order: board.Orders.FirstOrDefault(o =>
                              string.Equals(o.Title, t, StringComparison.OrdinalIgnoreCase))))
            .ToList();
        // Only titles that matched an order give a company here. Names are de-duplicated ignoring
        // case, and the first spelling is kept.
        var providers = settled.Select(o => o.Order?.CompanyTitle)
            .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        // Items are merged by title ignoring case, and their quantities are added. For example,
        // "Soup" 2 and "soup" 1 become "Soup" 3.
        var items = delivery.Items
            .GroupBy(i => i.MealTitle, StringComparer.OrdinalIgnoreCase)
            .Select(g => new DeliveryItem(g.First().MealTitle,
                g.Sum(i => i.Quantity)))
            .ToList();

        // The portions total is always present, even when it is 0. In the footer, orders with no
        // match are grouped under w.Unknown and listed by title. Matched orders are grouped by
        // company and show "#number" when they have a number.
        var model = new InvoiceModel
        {
            DocumentLabel = w.DeliveryNote,
            Counterparty  = providers.Count > 0 ? string.Join(", ", providers) : null,
            Facts         = delivery.DeliveryDate is { } arrived
                ? [new(w.Arrived, w.Date(arrived))] : [],
            ItemHeading     = w.Dish,
            QuantityHeading = items.Any(i => i.Quantity != 1m) ? w.Quantity : null,
            Lines = items.Select(i =>
                new InvoiceLine(i.MealTitle, w.Count(i.Quantity), null, null)).ToList(),
            Totals = [new(w.Portions, w.Count(items.Sum(i => i.Quantity)))],
            FooterHeading = settled.Count > 0 ? w.SettledOrders : null,
            Footer        = settled.GroupBy(o => o.Order?.CompanyTitle ?? w.Unknown).Select(g =>
                new InvoiceGroup(g.Key,
                    g.Select(o => o.Order?.Number is { Length: > 0 } n ? $"#{n}" : o.Title)
                     .ToList())).ToList(),
        };
        return model;
    }
}
