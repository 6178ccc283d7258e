/*
 * Drives the ledger view's statement, chart, income and taxes panels from the loaded ledger and
 * from `_statements`, a dictionary of stored statement records keyed by strings. Refresh sets the
 * period label and then runs each Fill method; every Fill works out its dates from `Range()`,
 * which depends on the current `Span` and `Anchor`. Edits open a database, get a writer, and
 * change one record through `EditAsync`. After that they reload: changes to statements reload only
 * statements and tax years, and closing a month reloads everything through `LoadAsync`. Amounts in
 * other currencies go to the home currency through `Options`. The statement sheets read
 * `_statements`, and their month callbacks write back into it directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Ledger;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

public partial class LedgerViewModel : ViewModelBase
{
    /// <summary>
    /// Changing this raises change notifications for both derived flags, so buttons bound to them
    /// update without extra code.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanTurnStatementsOff), nameof(CanTurnStatementsOn))]
    public partial bool NoStatements { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanTurnStatementsOff), nameof(CanTurnStatementsOn))]
    public partial bool CanSetNoStatements { get; set; }

    /// <summary>
    /// When `CanSetNoStatements` is false both flags are false; otherwise exactly one of them is
    /// true, depending on `NoStatements`.
    /// </summary>
    public bool CanTurnStatementsOff => CanSetNoStatements && !NoStatements;
    public bool CanTurnStatementsOn => CanSetNoStatements && NoStatements;

    [RelayCommand] private Task TurnStatementsOffAsync() => SetNoStatementsAsync(true);
    [RelayCommand] private Task TurnStatementsOnAsync() => SetNoStatementsAsync(false);

    private async Task SetNoStatementsAsync(bool none)
    {
        // Does nothing for income accounts or when nothing is selected, because
        // `CanSetNoStatements` is only set true for editable non-income accounts.
        if (!CanSetNoStatements || SelectedAccount?.Account is not { } account) return;
        string about = AccountStatements.About(account.Number);
        await using (var db = AppServices.OpenDb())
        {
            // If no writer is available the method returns before the reload, so the switch keeps
            // its old state.
            if (AppServices.WriterFor(db) is not { } writer) return;
            // The record's uid comes from the `about` key, so every toggle for the same account
            // edits one record. Both `about` and `noStatements` are written each time.
            await writer.EditAsync("accountStatements", Mapping.AccountStatementsUid(about),
                new Dictionary<string, System.Text.Json.JsonElement> { ["about"] = System.Text.Json.JsonSerializer.SerializeToElement(about), ["noStatements"] = System.Text.Json.JsonSerializer.SerializeToElement(none) });
        }
        await ReloadStatementsAsync();
    }

    /// <summary>
    /// Picks the yearly records of one account. For number 1020 the prefix is "1020/". The key
    /// "1020/2023" (length 5+4) gives 2023. A longer key such as "1020/2023-05" fails the length
    /// check, and "10200/2023" fails the prefix. `NumberStyles.None` rejects signs and spaces in
    /// the four characters.
    /// </summary>
    private List<StatementYear> YearsOf(int number)
    {
        string prefix = $"{number.ToString(System.Globalization.CultureInfo.InvariantCulture)}/";
        var years = new List<StatementYear>();
        foreach (var (key, record) in _statements)
            if (key.StartsWith(prefix, StringComparison.Ordinal) && key.Length == prefix.Length + 4
                && int.TryParse(key.AsSpan(prefix.Length), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int year))
                years.Add(new StatementYear(year, record.Paths.Count > 0, record.CoveredBySet, record.CoveredBy, record.NotNeededSet, record.NotNeeded));
        return years;
    }

    /// <summary>
    /// After a switch is flipped: reads the statements and the tax years again.
    /// </summary>
    private async Task ReloadStatementsAsync()
    {
        await using (var db = AppServices.OpenDb())
        {
            var all = await AccountStatements.RecordsAsync(db);
            // The records are copied into a dictionary with an ordinal comparer, so key lookups
            // and the prefix scan in `YearsOf` compare the exact characters.
            _statements = new Dictionary<string, StoredStatement>(all, StringComparer.Ordinal);
            _taxYears = await TaxYears.AllAsync(db);
        }
        // The sheets and the tax tab both read the statements just read.
        FillStatementDocuments();
        // Taxes is filled after the statement sheets, and both use the `_statements` and
        // `_taxYears` just replaced.
        FillTaxes();
    }

    /// <summary>Start from last year's budget: this year's copy of what it says, filled in from there.</summary>
    [RelayCommand]
    private void CopyBudget()
    {
        if (!CanEdit) return;
        // Looks for a budget whose year is the one before `Anchor`'s. If none is found nothing
        // opens.
        if (_budgets.FirstOrDefault(b => Trail.Engine.Ledger.Budget.BudgetYearOf(b.Budget) == Anchor.Year - 1) is { } last)
            BudgetEditor.Open(_ledger, Anchor.Year, null, last.Budget, _home);
    }

    [RelayCommand] private Task CloseMonthAsync() => SetClosedAsync(1);
    [RelayCommand] private Task ReopenMonthAsync() => SetClosedAsync(-1);

    private async Task SetClosedAsync(int step)
    {
        if (!CanEdit || CurrentBudget() is not { } stored) return;
        // Keeps the closed month count in 0..12: from 12, closing gives 12 again, and from 0,
        // reopening gives 0. The record is written even when the value does not change.
        int closed = Math.Clamp(stored.Budget.ClosedThrough + step, 0, 12);
        await using (var db = AppServices.OpenDb())
        {
            if (AppServices.WriterFor(db) is not { } writer) return;
            await writer.EditAsync("budget", stored.Uid, new Dictionary<string, System.Text.Json.JsonElement>
            {
                ["closedThrough"] = System.Text.Json.JsonSerializer.SerializeToElement(closed),
            });
        }
        // Closing a month changes the budget itself, so the full load runs instead of the
        // statement-only reload.
        await LoadAsync();
    }

    /// <summary>A year in the Taxes tab opens that account's statement for the whole year.</summary>
    private void ShowAccountYear(int number)
    {
        Span = LedgerSpan.Year;
        // If no choice has that account number, the current selection is kept while the span and
        // tab still switch.
        SelectedAccount = AccountChoices.FirstOrDefault(a => a.Account.Number == number) ?? SelectedAccount;
        Tab = LedgerTab.Statement;
    }

    private void Refresh()
    {
        // A quarter is numbered from the anchor month. August gives (8-1)/3+1 = 3.
        PeriodLabel = Span switch
        {
            LedgerSpan.Month => Formats.MonthYear(Anchor),
            LedgerSpan.Quarter => Loc.T("ledger.quarter", (Anchor.Month - 1) / 3 + 1, Anchor.Year),
            _ => Anchor.Year.ToString(CultureInfo.InvariantCulture),
        };
        FillChart();
        FillStatement();
        FillIncome();
        FillBalance();
        FillBudget();
        FillTaxes();
        Money.Show(From, To, PeriodLabel);
    }

    private void FillTaxes()
    {
        // The two callbacks let the tax tab reload statements and jump to an account's yearly
        // statement.
        Taxes.Show(Anchor.Year, _ledger.Accounts, _ledger.Postings, _statements, _taxYears, CanEdit,
            ReloadStatementsAsync, ShowAccountYear);
    }

    private (string From, string To) Range()
    {
        // The month span starts at `Anchor` itself. For a quarter, August gives (8-1)/3*3+1 = 7,
        // so it starts on 1 July.
        DateOnly start = Span switch
        {
            LedgerSpan.Month => Anchor,
            LedgerSpan.Quarter => new DateOnly(Anchor.Year, (Anchor.Month - 1) / 3 * 3 + 1, 1),
            _ => new DateOnly(Anchor.Year, 1, 1),
        };
        // The end is the day before the next period starts. A quarter from 1 July ends on 1
        // October minus one day, which is 30 September.
        DateOnly end = Span switch
        {
            LedgerSpan.Month => start.AddMonths(1).AddDays(-1),
            LedgerSpan.Quarter => start.AddMonths(3).AddDays(-1),
            _ => new DateOnly(Anchor.Year, 12, 31),
        };
        return (Iso(start), Iso(end));
    }

    /// <summary>Amounts to the home currency, read off the book's own rates.</summary>
    private ReportOptions Options => new() { Convert = Convert };

    /// <summary>
    /// A null currency, or one equal to `_home` ignoring case, passes through unchanged. Any other
    /// currency goes to `Rates.ToHome`, whose result may be null.
    /// </summary>
    private decimal? Convert(decimal amount, string currency) =>
        currency is not null && !string.Equals(currency, _home, StringComparison.OrdinalIgnoreCase)
            ? Rates.ToHome(amount, currency, _home, _rateTable)
            : amount;

    /// <summary>
    /// The currency that budget is kept in, or the one most of the ledger's
    /// accounts are — and only then the house default. A books in EUR saying
    /// everything cost CHF is not a better answer than the books agreeing with
    /// itself.
    /// </summary>
    private string HomeCurrency() =>
        _budgets.Select(b => b.Budget.Currency).FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))
        ?? _ledger.Accounts.Where(a => a.Currency is not null).GroupBy(a => a.Currency!).OrderByDescending(g => g.Count())
             .Select(g => g.Key).FirstOrDefault()
        ?? "CHF";

    private void FillChart()
    {
        (string from, string to) = Range();
        // The balance sheet is taken at the end date only, while the income statement covers the
        // whole range.
        BalanceSheet sheet = Reports.BalanceSheet(_ledger.Accounts, _ledger.Postings, to, Options);
        IncomeStatement income = Reports.IncomeStatement(_ledger.Accounts, _ledger.Postings, from, to, Options);
        int? selectedNumber = SelectedAccount?.Account.Number;
        // Sections are rebuilt from nothing on every call, so a row's selection mark follows the
        // current `SelectedAccount`.
        Sections.Clear();
        // Every account a group holds, those of its subgroups too, in the order the report has them.
        static IEnumerable<ReportAccount> accounts(ReportGroup group) =>
            group.Accounts.Concat(group.Children.SelectMany(accounts));
        void add(AccountKind kind, ReportGroup section, decimal total)
        {
            Sections.Add(new ChartSection(
                Loc.T($"section.{kind}"), Formats.Money(total),
                accounts(section).Select(r => new ChartRow(r.Account, r.Amount) { IsSelected = r.Account.Number == selectedNumber }).ToList()));
        }
        // The sections always appear in the order assets, liabilities, income, expense, each with
        // the total from its report.
        add(AccountKind.Asset, sheet.Assets, sheet.AssetTotal);
        add(AccountKind.Liability, sheet.Liabilities, sheet.LiabilityTotal);
        add(AccountKind.Income, income.Income, income.IncomeTotal);
        add(AccountKind.Expense, income.Expense, income.ExpenseTotal);
    }

    /// <summary>The statement tab's sheets for the chosen account: a row for each year of the range, and its months.</summary>
    private void FillStatementDocuments()
    {
        // All state is reset first, so an early return leaves empty sheets and the no-statements
        // switch off and disabled.
        StatementMonths.Clear();
        StatementYears.Clear();
        NoStatements = false;
        CanSetNoStatements = false;
        // This is false when no account is selected, and false for kinds that `StatementRules`
        // does not offer statements for.
        HasStatementMonths = SelectedAccount?.Account.Kind is { } kind && StatementRules.OffersStatements(kind);
        if (!HasStatementMonths || SelectedAccount?.Account is not { } account) return;
        bool income = account.Kind == AccountKind.Income;
        string title = Titles.Of(account);
        StatementHeading = income ? Loc.T("statements.headingIncome") : Loc.T("statements.heading");
        (string from, string to) = Range();
        // `Range` returns ISO strings, which are parsed back into dates here to drive the year and
        // month loops.
        var start = DateOnly.ParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var end = DateOnly.ParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Every open account of the same side, with this one left out.
        List<CoverChoice> choices =
        [
            new CoverChoice(null, Loc.T("statements.own")),
            .. _ledger.Accounts.Where(a => a.Number != account.Number && a.Closed is null
                && (income ? a.Kind == AccountKind.Income : a.Kind is AccountKind.Asset or AccountKind.Liability))
                .OrderBy(a => a.Number)
                .Select(a => new CoverChoice(a.Number, a.Number.ToString(Loc.Culture) + " " + Titles.Of(a)))
        ];

        var years = YearsOf(account.Number);
        // Gives one row for each calendar year the range touches. A month or a quarter gives one
        // row; a year span also gives one.
        for (int y = start.Year; y <= end.Year; y++)
        {
            var own = _statements.GetValueOrDefault(AccountStatements.About(account.Number, y))?.Paths ?? [];
            int? cover = StatementRules.CoveredBy(years, y);
            // The covering account's sheets for that year.
            IReadOnlyList<string> covering = cover is { } c ? _statements.GetValueOrDefault(AccountStatements.About(c, y))?.Paths ?? [] : [];
            bool notNeeded = StatementRules.NotNeeded(years, y);
            bool due = StatementRules.YearMissing(y, AppServices.Today, StatementRules.YearAsks(_ledger.Postings, account, y), own.Count > 0, covering.Count > 0, notNeeded);
            // Each row gets the reload callback, so changing a year's cover or photos reads all
            // statements again.
            StatementYears.Add(new StatementYearRow(account.Number, title, y, own, CanEdit, ReloadStatementsAsync,
                message => StatementMessage = message, cover, choices, income, notNeeded));
        }

        // Whether the account keeps no statements at all.
        bool none = !income && AccountStatements.NoStatements(_statements, account.Number);
        NoStatements = none;
        // Income accounts never get the switch, matching `none`, which is always false for them.
        CanSetNoStatements = CanEdit && !income;

        // Walks whole months from the first of the start month. A quarter from 1 July runs July,
        // August and September.
        for (var date = new DateOnly(start.Year, start.Month, 1); date <= end; date = date.AddMonths(1))
        {
            // With no statements kept, only months that have photos anyway are shown.
            string key = AccountStatements.About(account.Number, date.ToString("yyyy-MM", CultureInfo.InvariantCulture));
            var photos = _statements.GetValueOrDefault(key)?.Paths ?? [];
            if (none && photos.Count == 0) continue;
            var monthEnd = date.AddMonths(1).AddDays(-1);
            // A month asks for a statement unless statements are switched off. Non-income accounts
            // always ask; income accounts ask only when `StatementRules.Booked` finds postings
            // between the first and last day of that month.
            bool asked = !none && (!income
                || StatementRules.Booked(_ledger.Postings, account,
                    date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), monthEnd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
            StatementMonths.Add(new StatementMonth(account.Number, title, date, photos, CanEdit,
                (month, paths) =>
                {
                    // Keeps `_statements` in step after photos change without a reload. A missing
                    // record starts blank, and `with` replaces only `Paths`, keeping the cover and
                    // not-needed fields.
                    var stored = _statements.GetValueOrDefault(month) ?? new StoredStatement([], false, null, false, false, false);
                    _statements[month] = stored with { Paths = paths };
                },
                message => StatementMessage = message, income, asked, !none));
        }
    }

    private void FillStatement()
    {
        StatementLines.Clear();
        StatementMessage = "";
        HasStatement = SelectedAccount is not null;
        // Runs before the null check, so the sheets are cleared even when no account is selected.
        FillStatementDocuments();
        if (SelectedAccount?.Account is not { } account) return;

        (string from, string to) = Range();
        // Builds a caption such as number · kind · currency, using the home currency when the
        // account has none. A closed account gets one more part with its closing date.
        AccountCaption = string.Join(" · ",
            [account.Number.ToString(Loc.Culture), Loc.T($"kind.{account.Kind}"),
             account.Currency ?? _home, .. account.Closed is { } closed
                ? [Loc.T("account.closedOn", Formats.Date(closed))] : Array.Empty<string>()]);
        AccountTitle = Titles.Of(account);
        BalanceCaption = Loc.T("ledger.balanceOn", Formats.DayMonth(to));
        BalanceText = Formats.Money(Balances.BalanceAt(_ledger.Postings, account, to), account.Currency ?? _home);

        // The carried balance is the balance on the day before the range. It is shown as a first
        // line whose posting has amount 0 and the start date.
        decimal before = Balances.BalanceAt(_ledger.Postings, account, DayBefore(from));
        StatementLines.Add(new StatementLine(
            new Posting { Date = from, Amount = 0m }, Formats.DayShort(from), Loc.T("ledger.carried"), "", "", Formats.Money(before), before < 0, false, false));

        var accounts = Chart.AccountsByNumber(_ledger.Accounts);
        foreach (AccountStatementRow row in Balances.Statement(_ledger.Postings, account, from, to))
        {
            Posting posting = row.Posting;
            // A split posting gets its split text in front, unless that text equals the posting's
            // own text.
            string text = Formats.PlainLinks(posting.SplitOf is { Length: > 0 } split && split != posting.Text
                ? split + " · " + posting.Text : posting.Text);
            // Shows the other account as number and title. The number alone is used if the chart
            // does not know it, and the field is empty if the row has no other account.
            string other = row.Other is { } number
                ? accounts.TryGetValue(number, out var o) ? $"{number} {Titles.Of(o)}" : number.ToString(Loc.Culture)
                : "";
            // Positive changes get a "+ " prefix. The last flag marks postings whose entry has
            // receipts in `_receipts`.
            StatementLines.Add(new StatementLine(
                posting, Formats.DayShort(posting.Date), text, other,
                (row.Change > 0 ? "+ " : "") + Formats.Money(row.Change), Formats.Money(row.Balance),
                row.Change < 0, posting.SplitOf is not null,
                posting.Entry is { } entry && _receipts.ContainsKey(entry)));
        }
    }

    private void FillIncome()
    {
        (string from, string to) = Range();
        IncomeStatement report = Reports.IncomeStatement(
            _ledger.Accounts, _ledger.Postings, from, to, Options with { HideEmpty = true });
        IncomeHeading = Loc.T("ledger.incomeHeading", Formats.Date(from), Formats.Date(to));
        IncomeLines.Clear();
        Walk(IncomeLines, report.Income, Loc.T("section.Income"), 0);
        Walk(IncomeLines, report.Expense, Loc.T("section.Expense"), 0);
        IncomeResult = Formats.Money(report.Result, _home);
        IncomeResultNegative = report.Result < 0;
        // Adds the `Missing` counts of both sections. Zero leaves the note empty.
        int missing = report.Income.Missing + report.Expense.Missing;
        MissingNote = missing > 0 ? Loc.T("ledger.missing", missing, _home) : "";
    }
}
