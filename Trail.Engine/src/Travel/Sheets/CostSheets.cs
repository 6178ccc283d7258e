/*
 * Assembles a localised cost sheet for one trip. Bookings and their estimate lines are merged into
 * one list, and that list feeds both the totals calculator and the sheet rows; settlement is
 * computed from the bookings alone. Build turns the totals into summary entries, foreign-currency
 * lines and category rows, orders the rows, and routes every text through the sheet words for
 * translation and money formatting. For only passes the board's bookings for the trip into Build.
 * Figures are shown in the trip's currency, or in the home currency from the settings when the
 * trip has none.
 */
using Trail.Engine.Travel.Costs;

namespace Trail.Engine.Travel.Sheets;

/// <summary>Builds a trip's cost sheet from its bookings, its item estimates and its
/// participants.</summary>
public static class CostSheets
{
    /// <summary>Builds the sheet from the board's bookings for the trip.</summary>
    public static CostSheet For(
        TravelBoard board, Trip trip, SheetWords words, SheetSettings settings, string today) =>
        Build(board, trip, board.BookingsFor(trip), words, settings, today);

    /// <summary>Arithmetic, balances and settlement come from the calculators; the sheet only
    /// localises and sorts.</summary>
    public static CostSheet Build(
        TravelBoard board, Trip trip, IReadOnlyList<TravelBooking> bookings,
        SheetWords words, SheetSettings settings, string today)
    {
        // Every converted figure, summary entry and total below is expressed in this currency.
        string currency = trip.Currency ?? settings.HomeCurrency;
        IReadOnlyList<BudgetLine> budget = TripCostTotalsCalculator.Budget(trip);
        IReadOnlyList<StatedRate> rates = TripCostTotalsCalculator.Rates(trip);
        EstimateLabelWords labels = words.EstimateLabels();

        // Each booking and each estimate line becomes a (booking, name) pair. Estimate lines carry
        // their own booking and a localised label, so both kinds flow through the same totals and
        // rows.
        IReadOnlyList<EstimateLine> estimates = Estimates.Lines(trip, bookings);
        var pairs = bookings
            .Select(b => (Booking: b, Name: b.Title))
            .Concat(estimates.Select(l => (Booking: l.Booking, Name: l.Estimate.Label.Text(labels))))
            .ToList();
        // The totals see this combined view; three bookings and two estimate lines give five
        // entries.
        IReadOnlyList<TravelBooking> view = [.. pairs.Select(p => p.Booking)];

        TripCostTotals totals = TripCostTotalsCalculator.Compute(view, budget, rates, currency);
        // Only the real bookings go into settlement, so estimate lines never change who owes whom.
        TripSettlement settlement = Settlements.Compute(bookings, trip.PersonTitles, currency, rates);

        var summary = new List<CostSheetSummary>();
        // Summary entries appear only when a value exists, in the order planned, committed,
        // optional, then paid.
        if (totals.PlannedTotal is { } planned)
            summary.Add(new CostSheetSummary(words.T("costs.planned"), words.Money(planned, currency)));
        if (totals.CommittedConverted is { } committed)
            summary.Add(new CostSheetSummary(words.T("costs.committed"), words.Money(committed, currency)));
        if (Estimates.OptionalTotal(trip, currency) is { } optionalTotal)
            summary.Add(new CostSheetSummary(words.T("costs.optional"), words.Money(optionalTotal, currency)));
        // Optional lines come from the trip's estimates, not from the bookings. Each amount is
        // formatted in the item's own currency, or in the sheet currency when the item has none.
        var optionalLines = Estimates.Optional(Estimates.ForTrip(trip))
            .Select(item => new CostSheetLine(
                item.Label.Text(labels), words.Money(item.Amount, item.Currency ?? currency)))
            .ToList();
        if (totals.PaidConverted is { } paid)
            summary.Add(new CostSheetSummary(words.T("costs.paid"), words.Money(paid, currency)));

        // Only currencies other than the sheet currency get a line. With a stated rate, the line
        // shows the amount, the rate and the converted value, and a missing converted value prints
        // as zero. Without a rate, it shows the original amount only.
        var currencyLines = totals.ByCurrency
            .Where(entry => entry.Currency != currency)
            .Select(entry => entry.Rate is { } rate
                ? words.T("costs.currencyAtRate",
                    ("amount", words.Money(entry.Committed, entry.Currency)),
                    ("rate", SheetText.JsNumber(rate)),
                    ("converted", words.Money(entry.ConvertedCommitted.GetValueOrDefault(), currency)))
                : words.T("costs.currencyNoRate", ("amount", words.Money(entry.Committed, entry.Currency))))
            .ToList();

        var categories = new List<CostSheetTotalRow>();
        foreach (CategoryTotal category in totals.ByCategory)
        {
            // A category with neither a committed nor a planned amount is dropped. A category with
            // a committed amount but no plan is marked unbudgeted, and one with a plan but no
            // commitment shows an empty amount.
            if (category.Committed is null && category.Planned is null) continue;
            categories.Add(new CostSheetTotalRow(
                words.T(SheetKeys.Category(category.Category)),
                words.MoneyOrNull(category.Committed, currency) ?? "",
                category.Planned is { } categoryPlanned
                    ? words.T("costs.ofPlanned", ("planned", words.Money(categoryPlanned, currency)))
                    : words.T("costs.unbudgeted"),
                CostSheetEmphasis.Subtotal));
        }

        // The note on this row warns that some currencies could not be converted and are therefore
        // left out of the committed total.
        if (totals.CommittedConverted is { } convertedCommitted)
            categories.Add(new CostSheetTotalRow(
                words.T("costs.committed"),
                words.Money(convertedCommitted, currency),
                totals.UnconvertedCurrencies.Count > 0 ? words.T("costs.excludesUnconverted") : null,
                CostSheetEmphasis.Total));
        if (totals.PlannedTotal is { } plannedTotal)
            categories.Add(new CostSheetTotalRow(
                words.T("costs.budget"),
                words.Money(plannedTotal, currency),
                null,
                CostSheetEmphasis.Plan));

        string date = words.Date(today);
        string title = words.T("costs.sheetTitle", ("trip", trip.Title));
        // The board's country title is preferred, and the title stored on the trip is used only
        // when the board has no match.
        string subtitle = board.CountryAt(trip.Country)?.Title ?? trip.CountryTitle;
        string dateRange = SheetText.DateRange(trip, words);

        // Rows are ordered by category, then by booking date.
        IReadOnlyList<CostSheetRow> rows = [.. pairs
            .OrderBy(p => TravelVocabulary.Word(p.Booking.Category), StringComparer.Ordinal)
            .ThenBy(p => p.Booking.Date ?? "", StringComparer.Ordinal)
            .Select(p => new CostSheetRow(
                p.Name,
                words.T(SheetKeys.Category(p.Booking.Category)),
                words.T(SheetKeys.Status(p.Booking.Status)),
                p.Booking.Status == BookingStatus.Cancelled ? null
                    : words.MoneyOrNull(p.Booking.Amount, TripCostTotalsCalculator.LineCurrency(p.Booking, currency)),
                SheetText.FormatDay(p.Booking.Date, words),
                p.Booking.Reference,
                p.Booking.DocumentPath))];

        // The optional section is null when there are no optional lines. Balances and transfers
        // are filled only when at least two people paid; otherwise both are empty lists. Cancelled
        // bookings appear in the rows with no amount.
        return new CostSheet(
            title, subtitle, dateRange, currencyLines, summary, rows, categories,
            optionalLines.Count == 0 ? null
                : new CostSheetOptional(
                    words.T("costs.optional"),
                    optionalLines),
            settlement.PayerCount >= 2
                ? [.. settlement.Balances.Select(balance =>
                    words.T("costs.balanceLine",
                        ("person", balance.Person),
                        ("paid", Money(balance.Paid)),
                        ("owed", Money(balance.Owed)),
                        ("balance", Money(balance.Balance))))]
                : [],
            settlement.PayerCount >= 2
                ? [.. settlement.Transfers.Select(transfer =>
                    words.T("costs.transferLine",
                        ("from", transfer.From),
                        ("to", transfer.To),
                        ("amount", Money(transfer.Amount))))]
                : [],
            new CostSheetLabels(
                words.T("costs.heading"),
                words.T("costs.settlement"),
                words.T("costs.invoice.booking"),
                words.T("costs.invoice.category"),
                words.T("costs.invoice.status"),
                words.T("costs.invoice.amount"),
                words.T("costs.dates"),
                words.T("costs.reference")),
            words.T("costs.sheetCaveat"),
            SheetCredit.Of(
                settings.ExportAuthor,
                author => words.T("costs.sheetFooter", ("author", author), ("date", date)),
                () => words.T("costs.sheetFooterAnonymous", ("date", date))));

        // Formats an amount in the sheet currency for the balance and transfer lines.
        string Money(decimal amount) => words.Money(amount, currency);
    }
}
