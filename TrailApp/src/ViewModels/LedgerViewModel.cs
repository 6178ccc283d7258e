using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using Trail.Engine.Ledger;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// The whole of the double-entry guts on one screen: the chart of accounts, the balance
/// sheet and the income statement, plus the recording of postings.
/// </summary>
public partial class LedgerViewModel : ViewModelBase
{
    private LedgerTab _financeTab = LedgerTab.Accounts;

    /// <summary>What the last sheet export did, for the ledger's own line under the button.</summary>
    [ObservableProperty] public partial string? SheetMessage { get; set; }

    /// <summary>
    /// The sheet's own title is always written into the PDF info. The file name falls back to that
    /// title only when none is given.
    /// </summary>
    private static (string name, byte[] pdf) Report(Trail.Print.Sheets.ReportSheet sheet, Trail.Print.Layout.PdfInfo info, string? name = null)
        => (name ?? sheet.Title, Trail.Print.Sheets.LedgerSheetPdf.Report(sheet, info with { Title = sheet.Title }));

    /// <summary>A name the file dialog takes without fuss — the accounts' own names can carry a slash or a comma.</summary>
    private static string FileName(string name)
        => new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or ':' or '\\' ? '-' : c).ToArray()).Trim();

    /// <summary>The credit line on a sheet, dated today, handed through <see cref="SheetFrames.Credit"/>.</summary>
    private static string Credit()
        => Loc.T("ledgerSheet.creditAnonymous", Formats.Date(AppServices.Today));

    /// <summary>
    /// The currency rule line is included only when foreign is true. Statements always pass false.
    /// </summary>
    private Trail.Print.Sheets.LedgerFooter Footer(bool foreign)
        => new(Loc.T("ledgerSheet.truth"), foreign ? Loc.T("ledgerSheet.currencyRule") : null, SheetFrames.Credit(Credit()));

    private static Trail.Print.Sheets.LedgerStat Stat(string label, decimal amount)
        => new(label, Formats.Money(amount), amount < 0);

    private string CurrencyMeta => Loc.T("ledgerSheet.currency", _home);

    /// <summary>
    /// An account with no currency counts as home. The comparison ignores case, so "eur" and "EUR"
    /// match.
    /// </summary>
    private bool IsForeign(Account account)
        => account.Currency is { } currency && !string.Equals(currency, _home, StringComparison.OrdinalIgnoreCase);

    /// <summary>Every account a group collects, those in its subgroups too — the ones the
    /// foreign-account footer notice is decided by.</summary>
    private static IEnumerable<Account> AccountsIn(ReportGroup group)
        => group.Accounts.Select(a => a.Account).Concat(group.Children.SelectMany(AccountsIn));

    /// <summary>The rows of a statement: an account and its held value, a group and its total,
    /// each subgroup one level deeper.</summary>
    private void GroupRows(ReportGroup group, int depth, List<Trail.Print.Sheets.ReportSheetRow> rows)
    {
        foreach (var account in group.Accounts)
        {
            var currency = account.Account.Currency;
            var stated = Formats.Money(account.Stated, currency);
            // A foreign account shows its stated amount beside the rate it was converted at. When
            // the account is not in the total, the rate line is replaced by a notice in the home
            // currency. A missing rate is shown as 1.
            string? basis = IsForeign(account.Account)
                ? account.InTotal
                    ? Loc.T("ledger.heldAt", stated, Rates.Display(Rates.RateFor(currency!, _home, _rateTable) ?? 1m, Loc.Culture))
                    : Loc.T("ledger.heldNoRate", _home)
                : null;
            // An account that is not in the total prints its stated amount in its own currency,
            // and its sign decides the negative mark. The last flag marks the row as left out of
            // the total.
            rows.Add(new(false, $"{account.Account.Number} {Titles.Of(account.Account)}", depth, basis,
                account.InTotal ? Formats.Money(account.Amount) : stated, (account.InTotal ? account.Amount : account.Stated) < 0, !account.InTotal));
        }
        foreach (var child in group.Children)
        {
            // The group's header row carries its total and sits at the parent's depth. Its
            // accounts and subgroups follow one level deeper.
            rows.Add(new(true, child.Name, depth, null, Formats.Money(child.Total), child.Total < 0, false));
            GroupRows(child, depth + 1, rows);
        }
    }

    private Trail.Print.Sheets.ReportSheetSection Section(string title, ReportGroup group)
    {
        var rows = new List<Trail.Print.Sheets.ReportSheetRow>();
        GroupRows(group, 0, rows);
        return new(title, Loc.T("ledgerSheet.total", title), Formats.Money(group.Total), group.Total < 0, rows);
    }

    /// <summary>The balance sheet at the period's end beside the income statement over the period.</summary>
    private Trail.Print.Sheets.ReportSheet ChartSheet()
    {
        (string from, string to) = Range();
        var balanceSheet = Reports.BalanceSheet(_ledger.Accounts, _ledger.Postings, to, Options);
        var income = Reports.IncomeStatement(_ledger.Accounts, _ledger.Postings, from, to, Options);
        // The foreign-currency footer notice is decided over all four groups, so a single foreign
        // account in any section adds the rule line.
        var groups = new[] { balanceSheet.Assets, balanceSheet.Liabilities, income.Income, income.Expense };
        return new(Loc.T("ledgerSheet.chart.title", PeriodLabel),
            [Loc.T("ledgerSheet.asOf", Formats.Date(to)), Loc.T("ledgerSheet.period", PeriodLabel), CurrencyMeta],
            [Stat(Loc.T("section.Asset"), balanceSheet.AssetTotal), Stat(Loc.T("section.Liability"), balanceSheet.LiabilityTotal), Stat(Loc.T("ledger.net"), balanceSheet.Net)],
            [Section(Loc.T("section.Asset"), balanceSheet.Assets), Section(Loc.T("section.Liability"), balanceSheet.Liabilities), Section(Loc.T("section.Income"), income.Income), Section(Loc.T("section.Expense"), income.Expense)],
            Array.Empty<string>(),
            Footer(groups.SelectMany(AccountsIn).Any(IsForeign)));
    }

    /// <summary>The balance sheet at the period's end, empty accounts left out.</summary>
    private Trail.Print.Sheets.ReportSheet BalanceSheetOf()
    {
        string date = Range().To;
        // HideEmpty leaves zero accounts off the printed sheet. The overview uses the plain
        // Options and keeps them.
        var sheet = Reports.BalanceSheet(_ledger.Accounts, _ledger.Postings, date, Options with { HideEmpty = true });
        return new(Loc.T("ledgerSheet.balance.title", Formats.Date(date)),
            [Loc.T("ledgerSheet.period", PeriodLabel), CurrencyMeta],
            [Stat(Loc.T("section.Asset"), sheet.AssetTotal), Stat(Loc.T("section.Liability"), sheet.LiabilityTotal), Stat(Loc.T("ledger.net"), sheet.Net)],
            new[] { Section(Loc.T("section.Asset"), sheet.Assets), Section(Loc.T("section.Liability"), sheet.Liabilities) },
            Array.Empty<string>(),
            Footer(AccountsIn(sheet.Assets).Concat(AccountsIn(sheet.Liabilities)).Any(IsForeign)));
    }

    /// <summary>The income statement over the period: income in, expense out, the result between them.</summary>
    private Trail.Print.Sheets.ReportSheet IncomeSheet()
    {
        (string from, string to) = Range();
        // Empty accounts are hidden, so a period with no movement would leave bare sections. The
        // empty flag below replaces them with a single line.
        var sheet = Reports.IncomeStatement(_ledger.Accounts, _ledger.Postings, from, to, Options with { HideEmpty = true });
        // Only when nothing at all moved: the sections go, and one line says why the statement is empty.
        bool empty = sheet.IncomeTotal == 0 && sheet.ExpenseTotal == 0;
        return new(Loc.T("ledgerSheet.income.title", PeriodLabel),
            [Loc.T("ledgerSheet.period", PeriodLabel), CurrencyMeta],
            [Stat(Loc.T("section.Income"), sheet.IncomeTotal), Stat(Loc.T("section.Expense"), sheet.ExpenseTotal), Stat(Loc.T("ledger.result"), sheet.Result)],
            empty ? [] : new[] { Section(Loc.T("section.Income"), sheet.Income), Section(Loc.T("section.Expense"), sheet.Expense) },
            new[] { Loc.T("ledgerSheet.income.basis") }.Concat(empty ? [Loc.T("ledgerSheet.nothingInPeriod")] : Array.Empty<string>()).ToArray(),
            Footer(AccountsIn(sheet.Income).Concat(AccountsIn(sheet.Expense)).Any(IsForeign)));
    }

    /// <summary>One account's own statement in its own currency, running balance with it, with the
    /// strip: opening, inward, outward, closing — inward and outward are what the period put either
    /// way, not the difference. Built from <see cref="Balances.Statement"/> for the period on screen.</summary>
    private Trail.Print.Sheets.StatementSheet? StatementSheetOf()
    {
        // With no account selected there is no statement, and null is returned.
        var account = SelectedAccount?.Account;
        if (account is null) return null;
        (string from, string to) = Range();
        // An account with no currency of its own is labelled in the home currency.
        var currency = account.Currency ?? _home;
        // The opening balance is taken at the day before the period starts, so postings on the
        // first day count as movement in the rows and not in the opening figure.
        decimal opening = Balances.BalanceAt(_ledger.Postings, account, DayBefore(from));
        decimal closing = Balances.BalanceAt(_ledger.Postings, account, to);
        var rows = Balances.Statement(_ledger.Postings, account, from, to);
        var others = Chart.AccountsByNumber(_ledger.Accounts);
        // Inward and outward sum each side on its own, so the strip does not net out. Changes of
        // +100, -30 and +20 give an inward of 120 and an outward of 30. Opening plus inward minus
        // outward equals closing only when the rows cover every posting between the two balance
        // dates.
        decimal inward = rows.Sum(r => Math.Max(r.Change, 0)), outward = rows.Sum(r => Math.Max(-r.Change, 0));
        string title = $"{account.Number} {Titles.Of(account)}";
        // The bank line appears only when the account has an IBAN or a bank account number, and
        // the IBAN is preferred.
        return new(Loc.T("ledgerSheet.statement.title", title),
            [Loc.T("ledgerSheet.period", PeriodLabel), .. (account.Iban ?? account.BankAccount) is { } bank ? new[] { bank } : Array.Empty<string>(), Loc.T("ledgerSheet.currency", currency)],
            [Stat(Loc.T("ledgerSheet.statement.opening"), opening), Stat(Loc.T("ledgerSheet.statement.inward"), inward),
                Stat(Loc.T("ledgerSheet.statement.outward"), outward), Stat(Loc.T("ledgerSheet.statement.closing"), closing)],
            new(Loc.T("ledgerSheet.statement.date"), Loc.T("ledgerSheet.statement.text"), Loc.T("ledgerSheet.statement.other"),
                Loc.T("ledgerSheet.statement.inward"), Loc.T("ledgerSheet.statement.outward"), Loc.T("ledgerSheet.statement.balance"),
                Loc.T("ledgerSheet.statement.opening"), Loc.T("ledgerSheet.statement.closing")),
            Formats.Money(opening), Formats.Money(closing),
            rows.Select(r => new Trail.Print.Sheets.StatementSheetRow(Formats.DateCompact(r.Posting.Date), Formats.PlainLinks(r.Posting.SplitOf is { Length: > 0 } split && split != r.Posting.Text ? split + " · " + r.Posting.Text : r.Posting.Text) is { Length: > 0 } text ? text : Loc.T("ledgerSheet.statement.noText"), r.Posting.Reference,
                r.Other is { } other ? others.TryGetValue(other, out var partner) ? $"{other} {Titles.Of(partner)}" : other.ToString(Loc.Culture) : Loc.T("ledgerSheet.statement.unassigned"), r.Change > 0 ? Formats.Money(r.Change) : "",
                r.Change < 0 ? Formats.Money(-r.Change) : "", Formats.Money(r.Balance), r.Balance < 0)).ToArray(),
            // With no rows in the period, one line says so.
            rows.Count == 0 ? Loc.T("ledgerSheet.nothingInPeriod") : null,
            Footer(false));
    }
}
