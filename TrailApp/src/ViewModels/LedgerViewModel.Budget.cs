using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Ui;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

public partial class LedgerViewModel : ViewModelBase
{
    /// <summary>
    /// Fills the balance sheet at the last day of the span: everything
    /// booked up to that day.
    /// </summary>
    private void FillBalance()
    {
        var (_, to) = Range();
        var sheet = Reports.BalanceSheet(_ledger.Accounts, _ledger.Postings, to, Options with { HideEmpty = true });
        BalanceHeading = Loc.T("ledger.balanceHeading", Formats.Date(to));
        BalanceLines.Clear();

        Walk(BalanceLines, sheet.Assets, Loc.T("section.Asset"), 0);
        Walk(BalanceLines, sheet.Liabilities, Loc.T("section.Liability"), 0);
        BalanceNet = Formats.Money(sheet.Net, _home);

        // Missing counts from both sides are added so one note covers the whole sheet.
        var missing = sheet.Assets.Missing + sheet.Liabilities.Missing;
        // MissingNote is set here, and cleared when the new sheet has nothing missing.
        if (missing > 0)
        {
            MissingNote = Loc.T("ledger.missing", missing, _home);
        }
        else
        {
            MissingNote = "";
        }
    }

    /// <summary>One group: a heading over its accounts, then its child groups.</summary>
    private void Walk(ICollection<ReportLine> lines, ReportGroup group, string name, int level)
    {
        var note = group.Missing > 0
            ? Loc.T("ledger.groupMissing", group.Missing)
            : "";
        lines.Add(new ReportLine(ReportLineKind.Group, level, name, Formats.Money(group.Total, _home), group.Total < 0, note));

        foreach (var account in group.Accounts)
        {
            var currency = account.Account.Currency;
            // No note where the account has no currency or holds the home one, matched without
            // regard to case; otherwise the held amount and its rate, or a remark that no rate
            // exists and it stays out of the home total.
            var held =
                currency is null
                || string.Equals(currency, _home, StringComparison.OrdinalIgnoreCase)
                    ? ""
                    : account.InTotal
                        ? Loc.T("ledger.heldAt",
                            Formats.Money(account.Stated, currency),
                            Rates.Display(Rates.RateFor(currency, _home, _rateTable)!.Value, Loc.Culture))
                        : Loc.T("ledger.heldNoRate", _home);
            lines.Add(new ReportLine(
                ReportLineKind.Account, level + 1, $"{account.Account.Number} {Titles.Of(account.Account)}",
                account.InTotal ? Formats.Money(account.Amount) : Formats.Money(account.Stated, currency),
                (account.InTotal ? account.Amount : account.Stated) < 0,
                held));
        }

        foreach (var child in group.Children)
        {
            Walk(lines, child, child.Name, level + 1);
        }
    }

    // ---- the budget -------------------------------------------------------

    /// <summary>The budget for the year of the anchor, if one is drawn.</summary>
    private StoredBudget? CurrentBudget() =>
        _budgets.FirstOrDefault(b => Budget.BudgetYearOf(b.Budget) == Anchor.Year);

    /// <summary>
    /// Fills the budget tab: the year of the anchor as a forecast row per
    /// account beside its plan, with the result — income less expenses —
    /// below. Hidden while no budget is drawn.
    /// </summary>
    private void FillBudget()
    {
        BudgetRows.Clear();
        BudgetMonths.Clear();
        MeasureLines.Clear();

        var stored = CurrentBudget();
        HasBudget = stored is not null;
        BudgetHeading = Loc.T("ledger.budgetHeading", Anchor.Year);

        // A copy is offered when this year has no budget and last year has one.
        var hasLastYear = _budgets.Any(b => Budget.BudgetYearOf(b.Budget) == Anchor.Year - 1);
        // Copy, edit and create all need the right to edit; copy and create only apply while this
        // year has no budget, so they never show beside edit.
        CanCopyBudget = CanEdit && stored is null && hasLastYear;
        CanEditBudget = CanEdit && stored is not null;
        CanCreateBudget = CanEdit && stored is null;
        CopyBudgetLabel = Loc.T("budget.copyFrom", Anchor.Year - 1);

        // Export needs a budget; import needs the right to edit.
        CanExportBudget = _budgets.Count > 0;
        HasBudgetExchange = CanExportBudget || CanEdit;

        // Without a budget the close and reopen actions are switched off before returning, so they
        // never carry over from the previous anchor year.
        if (stored is null)
        {
            BudgetNote = Loc.T("ledger.noBudget", Anchor.Year);
            CanClose = CanReopen = false;
            return;
        }

        var budget = stored.Budget;
        // Last year's lines, closing and via are handed on, presumably so the rolling year can
        // draw from the earlier plan.
        var lastYear = _budgets.FirstOrDefault(b => Budget.BudgetYearOf(b.Budget) == Anchor.Year - 1)?.Budget;
        var year = RollingYears.RollingYear(budget.Lines, _ledger.Accounts, _ledger.Postings, Anchor.Year, budget.ClosedThrough,
            new RollingYearOptions
            {
                Convert = Convert,
                Via = budget.Via,
                Previous = lastYear is null
                    ? null
                    : new PreviousBudgetYear(lastYear.Lines, lastYear.ClosedThrough, lastYear.Via),
            });

        for (var month = 1; month <= 12; month++)
        {
            // A month is marked closed when its number is at most ClosedThrough; with
            // ClosedThrough 3, January to March are closed.
            BudgetMonths.Add(new BudgetMonth(month, Formats.MonthShort(new DateOnly(Anchor.Year, month, 1)), month <= year.ClosedThrough));
        }

        FlowRows(year.Income, Loc.T("section.Income"), 0, year.ClosedThrough);
        FlowRows(year.Expense, Loc.T("section.Expense"), 0, year.ClosedThrough);

        BudgetRows.Add(new BudgetRow(
            ReportLineKind.Total, 0, Loc.T("ledger.result"),
            Cells(year.Result.Forecast, year.ClosedThrough),
            Plain(year.Result.ForecastTotal), Plain(year.Result.PlanTotal), Plain(year.Result.Variance),
            year.Result.Variance < 0));

        BalanceRows(year.Assets, Loc.T("section.Asset"), 0, year.ClosedThrough);
        BalanceRows(year.Liabilities, Loc.T("section.Liability"), 0, year.ClosedThrough);
        BudgetRows.Add(new BudgetRow(ReportLineKind.Total, 0, Loc.T("ledger.net"),
            Cells(year.Net.Months, year.ClosedThrough), "", "", "", false));

        // ClosedThrough 0 gets its own text because month 0 cannot be formatted as a date.
        BudgetNote = year.ClosedThrough == 0
            ? Loc.T("ledger.noneClosed")
            : Loc.T("ledger.closedThrough", Formats.MonthYear(new DateOnly(Anchor.Year, year.ClosedThrough, 1)));
        if (year.StrayLines.Count > 0)
        {
            BudgetNote += " " + Loc.T("ledger.strayLines", string.Join(", ", year.StrayLines));
        }

        CanClose = CanEdit && year.ClosedThrough < 12;
        CanReopen = CanEdit && year.ClosedThrough > 0;
        // The close action names the month after the last closed one; with ClosedThrough 3 that is
        // April. At 12 there is no next month, and building it would throw.
        CloseLabel = year.ClosedThrough < 12
            ? Loc.T("ledger.close", Formats.MonthName(new DateOnly(Anchor.Year, year.ClosedThrough + 1, 1)))
            : "";
        // Reopen names the last closed month itself; at 0 no month is closed and month 0 would not
        // be a valid date.
        ReopenLabel = year.ClosedThrough > 0
            ? Loc.T("ledger.reopen", Formats.MonthName(new DateOnly(Anchor.Year, year.ClosedThrough, 1)))
            : "";

        // One month against the plan: what was planned for the month of
        // the anchor beside what is booked.
        var budgetMonth = Budget.MeasureBudgetMonth(budget.Lines, _ledger.Accounts, _ledger.Postings, Anchor.Year, Anchor.Month);
        MeasureHeading = Loc.T("ledger.measureHeading", Formats.MonthYear(Anchor));
        // Budgeted rows come first, then accounts booked without a plan line, which have no
        // account shown and fall back to their number.
        foreach (var row in budgetMonth.Rows.Concat(budgetMonth.Unbudgeted))
        {
            MeasureLines.Add(new BudgetMeasureLine(
                row.Account is { } account ? $"{account.Number} {Titles.Of(account)}" : row.Number.ToString(Loc.Culture),
                Plain(row.Planned), Plain(row.Actual), Plain(row.Left), row.Left < 0));
        }
        MeasureSummary = Loc.T("ledger.measureSummary",
            Plain(budgetMonth.PlannedTotal), Plain(budgetMonth.ActualTotal), Plain(budgetMonth.Variance), _home);
    }

    /// <summary>Whether a budget is there to export.</summary>
    [ObservableProperty] public partial bool CanExportBudget { get; set; }

    /// <summary>Whether the budget's export or import is offered at all.</summary>
    [ObservableProperty] public partial bool HasBudgetExchange { get; set; }

    /// <summary>One flow group with its accounts, and the groups under it.</summary>
    private void FlowRows(RollingGroup group, string name, int level, int closed)
    {
        BudgetRows.Add(new BudgetRow(ReportLineKind.Group, level, name,
            Cells(group.Forecast, closed), Plain(group.ForecastTotal), Plain(group.PlanTotal), Plain(group.Variance), group.Variance < 0));

        foreach (var account in group.Accounts)
        {
            BudgetRows.Add(new BudgetRow(ReportLineKind.Account, level + 1, $"{account.Account.Number} {Titles.Of(account.Account)}",
                Cells(account.Forecast, closed), Plain(account.ForecastTotal), Plain(account.PlanTotal), Plain(account.Variance), account.Variance < 0));
        }

        foreach (var child in group.Children)
        {
            FlowRows(child, child.Name, level + 1, closed);
        }
    }

    /// <summary>One balance group; budgets plan no positions, so no plan cells.</summary>
    private void BalanceRows(RollingBalanceGroup group, string name, int level, int closed)
    {
        BudgetRows.Add(new BudgetRow(ReportLineKind.Group, level, name, Cells(group.Months, closed), "", "", "", false));
        foreach (var account in group.Accounts)
        {
            BudgetRows.Add(new BudgetRow(ReportLineKind.Account, level + 1, $"{account.Account.Number} {Titles.Of(account.Account)}",
                Cells(account.Months, closed), "", "", "", false));
        }
        foreach (var child in group.Children)
        {
            BalanceRows(child, child.Name, level + 1, closed);
        }
    }

    /// <summary>One cell per month: a value where there is one, an empty one where it is zero.</summary>
    private static IReadOnlyList<BudgetCell> Cells(IReadOnlyList<decimal> months, int closed) =>
        [.. months.Select((value, i) =>
            new BudgetCell(value == 0 ? "" : value.ToString("N0", Loc.Culture), i < closed, value < 0))];

    /// <summary>A figure as money, without a currency.</summary>
    private static string Plain(decimal amount) => Formats.Money(amount);

    /// <summary>Reads an <c>yyyy-MM-dd</c> day as the first of its month.</summary>
    private static DateOnly FirstOfMonth(string iso)
    {
        // ParseExact with the invariant culture throws on any text not in exactly this shape.
        var day = DateOnly.ParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return new DateOnly(day.Year, day.Month, 1);
    }

    /// <summary>The day before an <c>yyyy-MM-dd</c> day, as the same.</summary>
    private static string DayBefore(string iso) =>
        Iso(DateOnly.ParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(-1));

    /// <summary>The engine's own shape: a day as <c>yyyy-MM-dd</c>, invariant.</summary>
    private static string Iso(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    partial void OnTabChanged(LedgerTab value)
    {
        SheetMessage = "";
        if (IsShoppingTab(value))
        {
            // The last tab is kept per family, shopping or finance, so switching families can
            // return to it.
            _shoppingTab = value;
        }
        else
        {
            _financeTab = value;
        }

        // The taxes tab always works on a whole year, so the span is forced; the span change
        // itself triggers a refresh.
        if (value == LedgerTab.Taxes)
        {
            Span = LedgerSpan.Year;
        }
    }

    partial void OnSpanChanged(LedgerSpan value) => Refresh();

    partial void OnAnchorChanged(DateOnly value) => Refresh();

    partial void OnSelectedAccountChanged(AccountChoice? value)
    {
        // Rows are matched by account number; a null choice clears every selection.
        foreach (var row in Sections.SelectMany(s => s.Rows))
        {
            row.IsSelected = row.Account.Number == value?.Account.Number;
        }

        // The statement is filled before the null check so it also empties when no account is
        // chosen.
        FillStatement();
        if (value is null)
        {
            AccountNote.Clear();
            return;
        }

        LoadAccountNoteAsync(value.Account.Number, value.Label);
    }

    /// <summary>An amount turned by its sign and rounded to cents; never a negative zero.</summary>
    internal static decimal SignedAmount(decimal value, int sign)
    {
        var rounded = Balances.RoundCents(value * sign);
        // Rounding can yield a negative zero (for example -0.004 turned and rounded), which
        // decimal keeps and can format with a sign; returning the literal 0m drops it.
        return rounded != 0 ? rounded : 0m;
    }

    /// <summary>An amount as money; blank where there is none, or where it is zero and that is asked for.</summary>
    internal static string MoneyOrBlank(decimal? value, bool blankZero)
    {
        // A null value is always blank; zero is blank only when asked for.
        if (value is { } amount && (!blankZero || amount != 0))
        {
            return Formats.Money(amount);
        }

        return "";
    }
}
