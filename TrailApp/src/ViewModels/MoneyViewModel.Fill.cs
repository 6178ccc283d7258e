using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Data;
using Trail.Engine.Money;

namespace TrailApp.ViewModels;

public partial class MoneyViewModel
{
    // -------------------------------------------------------------- The bills

    // The totals come from every open bill, whatever the period; the lists
    // from the period and the search, with the open bills outside the
    // period that the search finds under a heading of their own
    private void FillBills()
    {
        // Everything is rebuilt from scratch on each call, the totals included.
        Stats.Clear();
        BillSections.Clear();

        // Every bill with its status, before the search is asked anything,
        // so the totals and every list agree on the same base
        var today = Today;
        // Sorting descending on IsOutstanding puts the open bills first. Within each half, a
        // missing due date sorts as "" and so comes before any date.
        var settled = _bills
            .Select(b => (b, status: Bills.StatusOf(b.Record, today, 7)))
            .OrderByDescending(x => Bills.IsOutstanding(x.status))

            // within each, by due date; a bill with no due date comes first
            .ThenBy(x => x.b.Record.DueDate ?? "", StringComparer.Ordinal)
            .ToList();
        // This keeps the order of settled, so the open-elsewhere rows come out open-first by due
        // date too.
        var outstanding = settled.Where(x => Bills.IsOutstanding(x.status)).ToList();

        // One figure per currency for what is owed and one for what is owed
        // to us, from the open bills only; paid bills stay out of the totals
        // even though the lists still find them
        foreach (var (direction, label) in new[]
        {
            (BillDirection.Incoming, Loc.T("money.owed")),
            (BillDirection.Outgoing, Loc.T("money.owedToUs")),
        })
        {
            var totals = Currencies.SumByCurrency(
                outstanding.Where(x => x.b.Record.Direction == direction)
                    .Select(x => ((decimal?)x.b.Record.Amount, x.b.Record.Currency)),
                _context.Home);

            // When nothing is owed, a "-" keeps the owed figure on screen. Owed-to-us shows
            // nothing at all when empty.
            if (totals.Count == 0 && direction == BillDirection.Incoming)
                Stats.Add(new MoneyStat(label, "-", false));

            // Only the to-pay figures carry true in the third argument.
            foreach (var (currency, sum) in totals)
                Stats.Add(new MoneyStat(label,
                    Formats.Money(sum, currency), direction == BillDirection.Incoming));
        }

        // The period picks a bill by its issue date, or its due date where
        // it has none
        var inPeriod = settled.Where(x => InPeriod(x.b.Record.IssueDate ?? x.b.Record.DueDate)).ToList();
        var search = BillSearch.Trim();
        // The search only narrows the period's bills. The totals above already used every open
        // bill.
        var found = inPeriod.Where(x => Trail.Engine.Money.MoneySearch.Matches(x.b.Record, search)).ToList();

        var billsIn = found
            .Where(x => x.b.Record.Direction == BillDirection.Incoming)
            .Select(Row)
            .ToList();
        var owedToUs = found
            .Where(x => x.b.Record.Direction == BillDirection.Outgoing)
            .Select(Row)
            .ToList();

        // An open bill outside the period still turns up when the search
        // finds it, so nothing still owed is out of reach
        var owedElsewhere = outstanding
            .Where(x => !InPeriod(x.b.Record.IssueDate ?? x.b.Record.DueDate)
                        && Trail.Engine.Money.MoneySearch.Matches(x.b.Record, search))
            .Select(Row)
            .ToList();

        // Sections come in a fixed order: to pay, owed to us, then open elsewhere. An empty one is
        // left out.
        if (billsIn.Count > 0)
            BillSections.Add(new BillSection(
                Loc.T("money.billsIn", _period),
                billsIn));

        if (owedToUs.Count > 0)
            BillSections.Add(new BillSection(
                Loc.T("money.invoicesIn", _period),
                owedToUs));

        if (owedElsewhere.Count > 0)
            BillSections.Add(new BillSection(
                Loc.T("money.owedElsewhere"),
                owedElsewhere));

        // Empty and "nothing found" wait on which lists the search emptied
        // and which it did not
        BillsEmpty = _bills.Count == 0 ? Loc.T("money.noBills")
            : inPeriod.Count == 0 ? Loc.T("money.nothingInPeriod")
            : found.Count == 0 && owedElsewhere.Count == 0 ? Loc.T("money.noneFound")
            : "";

        // The count below the shortlist names how much it found, when there
        // was a search and it found something
        BillsFound = search.Length == 0 || found.Count == 0 ? "" : FoundText(
            found.Count,
            found.Where(x => x.b.Record.Direction == BillDirection.Incoming)
                .Select(x => ((decimal?)x.b.Record.Amount, x.b.Record.Currency)),
            null);

        // A row per bill, with the dates its card carries
        static BillRow Row((Stored<Bill> Stored, BillStatus Status) x)
        {
            var bill = x.Stored.Record;
            // The entered mark only counts while the bill is open. A paid bill that still carries
            // the mark shows its own status.
            bool entered =
                bill.PaymentEntered is { Length: > 0 } && Bills.IsOutstanding(x.Status);
            var detail = new List<string>();
            if (bill.Reference is { Length: > 0 }) detail.Add(bill.Reference);
            if (bill.IssueDate is not null)
                detail.Add(Loc.T("money.issued", Formats.Date(bill.IssueDate)));
            if (bill.DueDate is not null)
                detail.Add(Loc.T("money.due", Formats.Date(bill.DueDate)));
            // The entered date is shown only until a paid date exists; after that the paid date
            // replaces it.
            if (bill.PaymentEntered is { Length: > 0 } && bill.PaidDate is null)
                detail.Add(Loc.T("money.enteredOn", Formats.Date(bill.PaymentEntered)));
            if (bill.PaidDate is not null)
                detail.Add(Loc.T("money.paidOn", Formats.Date(bill.PaidDate)));
            // The company name is preferred, and the bill's own title stands in when there is
            // none.
            return new BillRow(x.Stored, x.Status,
                bill.CompanyTitle ?? bill.Title, bill.Reference ?? "",
                string.Join(" · ", detail),
                Formats.Money(bill.Amount, bill.Currency),
                entered
                    ? Loc.T("money.statusEntered")
                    // an open bill whose payment was entered says so
                    // rather than its status
                    : Categories.Status(x.Status))
                { IsEntered = entered };
        }
    }

    // --------------------------------------------------- The recurring costs

    // Every schedule is listed in full, active or not, so what existed last
    // month is the same row this month; what falls inside the viewed
    // period is worked out once here
    private void FillRecurring()
    {
        RecurringRows.Clear();
        RecurringHeading = Loc.T("money.recurringIn", _period);
        RecurringEmpty = _recurring.Count == 0 ? Loc.T("money.noRecurring") : "";

        // Sorted by the status value first, then by name ignoring case in the current culture.
        foreach (var stored in _recurring
                     .OrderBy(r => r.Record.Status)
                     .ThenBy(r => r.Record.CompanyTitle ?? r.Record.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            var r = stored.Record;
            // Without a period (before Show), no occurrences are counted. NextToBill then gets an
            // empty _to, which fails to parse and gives null.
            IReadOnlyList<Occurrence> inPeriod = _from.Length == 0
                ? []
                : RecurringCosts.OccurrencesBetween(r, _from, _to);

            string ranges = r.StartDate is null
                ? ""
                : r.EndDate is null ? Loc.T("money.since", Formats.Date(r.StartDate))
                : Loc.T("money.fromTo", Formats.Date(r.StartDate), Formats.Date(r.EndDate));

            // An interval of 1 or less shows the bare cadence. An interval of 3 shows as every 3
            // of that cadence.
            string cadence = r.Interval > 1
                ? Loc.T("money.every", r.Interval, Categories.Cadence(r.Cadence))
                : Categories.Cadence(r.Cadence);

            RecurringRows.Add(new RecurringRow(
                stored,
                r.CompanyTitle ?? r.Title,
                cadence,
                Formats.Money(r.Amount, r.Currency),
                ranges,
                Categories.Label(r.Category),
                Loc.T("money.occurrences", inPeriod.Count),
                Categories.Status(r.Status),
                r.Status == RecurringStatus.Active,
                NextToBill(r, inPeriod, _to)));
        }
    }

    /// <summary>
    /// The occurrence to bill next: the first one the viewed period still
    /// holds, or, when it holds none, the first after it. A schedule that
    /// is not active gives none.
    /// </summary>
    internal static string? NextToBill(RecurringCost cost, IReadOnlyList<Occurrence> inPeriod, string to)
    {
        if (cost.Status != RecurringStatus.Active) return null;
        // This takes the first entry as OccurrencesBetween ordered it.
        if (inPeriod.Count > 0) return inPeriod[0].Date;

        // Look forwards from the day after the viewed period
        if (!DateOnly.TryParseExact(to, "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var then))
            return null;
        // The day after the period's end, e.g. a period ending on the 31st looks from the 1st of
        // the next month on. Invariant culture keeps the text in ordinal-comparable yyyy-MM-dd
        // form.
        var from = then.AddDays(1).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Null when the schedule has no occurrence left before the horizon.
        return RecurringCosts.OccurrencesBetween(cost, from, EndOfForecast)
            .FirstOrDefault()?.Date;
    }

    // A far horizon the occurrence walk stops well short of
    private const string EndOfForecast = "9999-12-31";

    // --------------------------------------------------- The purchases

    // What the period holds, meal orders included: a meal order is a
    // purchase too
    private void FillPurchases()
    {
        PurchaseRows.Clear();
        PurchasesHeading = Loc.T("money.purchasesIn", _period);

        // Meal paths compared ordinally; a purchase row is flagged a meal order only by its path.
        var meals = _mealPurchases.Select(p => p.Path).ToHashSet(StringComparer.Ordinal);

        // Ordered by the date they were placed, latest first, so the screen
        // reads newest to oldest down the list. Ordinal over the yyyy-MM-dd
        // text is date order; one without a placed date sinks below every
        // dated one
        var inPeriod = _purchases.Concat(_mealPurchases)
            .Where(p => InPeriod(p.Record.Date))
            .OrderByDescending(p => p.Record.Date ?? "", StringComparer.Ordinal)
            .ToList();

        // The product titles are resolved before the search is asked
        // anything, so the match can reach a product's name as well as a
        // counterparty
        var search = PurchaseSearch.Trim();
        // Grouping first keeps a repeated product id from making ToDictionary throw; the first
        // title of each id wins.
        var titles = _products.Products
            .GroupBy(p => p.Id)
            .ToDictionary(g => g.Key, g => g.First().Title);
        // An item whose product id is not in the book gets a null title, so only its own text can
        // match.
        var found = inPeriod.Where(p => Trail.Engine.Money.MoneySearch.Matches(p.Record, search, id => titles.GetValueOrDefault(id))).ToList();

        // Checked in order: no purchases at all, then none in the period, then none the search
        // found.
        PurchasesEmpty = _purchases.Count + _mealPurchases.Count == 0 ? Loc.T("money.noPurchases")
            : inPeriod.Count == 0 ? Loc.T("money.nothingInPeriod")
            : found.Count == 0 ? Loc.T("money.noneFound")
            : "";

        // What matched, resolved once: the count below and each row beneath
        // it look at this same answer rather than walking the lists again
        var matches = found.Select(p =>
            (p, items: Trail.Engine.Money.MoneySearch.MatchingItems(p.Record, search, id => titles.GetValueOrDefault(id)))).ToList();

        // The lines the search matched add a total of their own
        var itemTotals = matches
            .SelectMany(x => x.items.Select(i => ((decimal?)Totals.LineTotal(i), x.p.Record.Currency)))
            .ToList();

        // A purchase's figure is its stated amount, or the total worked out from its lines when it
        // has none. The line total is passed only when some line matched.
        PurchasesFound = search.Length == 0 || found.Count == 0 ? "" : FoundText(
            found.Count,
            found.Select(p => ((decimal?)(p.Record.Amount ?? Trail.Engine.Money.Purchases.ComputedTotalOf(p.Record)), p.Record.Currency)),
            itemTotals.Count > 0 ? itemTotals : null);

        // One row per purchase, with the lines the search matched alongside
        foreach (var (stored, items) in matches)
        {
            var purchase = stored.Record;

            var detail = new List<string>();
            if (purchase.Reference.Length > 0) detail.Add(purchase.Reference);
            if (purchase.Date is not null)
                detail.Add(Loc.T("money.ordered", Formats.Date(purchase.Date)));
            if (purchase.DeliveryDate is not null)
                detail.Add(Loc.T("money.delivered", Formats.Date(purchase.DeliveryDate)));

            // A personal purchase shows no status label.
            var shown = Trail.Engine.Money.Purchases.StatusOf(purchase);
            PurchaseRows.Add(new PurchaseRow(
                stored,
                purchase.CompanyTitle ?? purchase.Title,
                purchase.Reference ?? "",
                string.Join(" · ", detail),
                Formats.Money(purchase.Amount ?? Trail.Engine.Money.Purchases.ComputedTotalOf(purchase), purchase.Currency),
                Categories.Label(purchase.Category),
                shown == PurchaseShownStatus.Ordered ? "" : Categories.Status(shown),
                Trail.Engine.Money.Purchases.TotalsDisagree(purchase))
            {
                // A meal order row opens in shopping through EditPurchase, even when the screen
                // may not write.
                IsMealOrder = meals.Contains(stored.Path),

                // The matched lines by name, each name once
                FoundItems = items.Count == 0 ? "" : Loc.T("money.foundItems",
                    string.Join(", ", items.Select(i => i.Name).Distinct(StringComparer.CurrentCultureIgnoreCase))),
            });
        }
    }

    // The found line: how many, what they come to per currency, and what
    // the matched lines come to when there are any
    private string FoundText(int count, IEnumerable<(decimal?, string)> amounts, IEnumerable<(decimal?, string)>? items)
    {
        // Each currency's total is formatted on its own and joined with commas. One total per
        // currency, so two currencies give two figures.
        string Sum(IReadOnlyDictionary<string, decimal> totals) =>
            string.Join(", ", totals.Select(t => Formats.Money(t.Value, t.Key)));

        var sums = Currencies.SumByCurrency(amounts, _context.Home);
        // When there is nothing to sum, only the count is shown.
        string text = sums.Count == 0
            ? Loc.T("money.found", count.ToString(Loc.Culture))
            : Loc.T("money.foundTotal", count.ToString(Loc.Culture), Sum(sums));

        if (items is not null)
        {
            var itemSums = Currencies.SumByCurrency(items, _context.Home);
            // The matched-lines total is added only when its sums hold at least one currency.
            if (itemSums is { Count: > 0 })
                text = text + " · " + Loc.T("money.foundItemsTotal", Sum(itemSums));
        }

        return text;
    }
}
