/*
 * Loads the ledger screen's data and handles its commands. LoadAsync reads the ledger, receipts,
 * paid bookings, account statements, tax years, budgets and exchange rates in one database session
 * and caches them in private fields. It then derives the permission flags, home currency, account
 * choices and summary text, loads the child view models and calls Refresh. Most commands read
 * those cached fields with null-forgiving access, so they rely on LoadAsync having run first.
 * Editing commands return early or do nothing unless CanEdit or CanManageAccounts is set.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

public partial class LedgerViewModel : ViewModelBase
{
    [ObservableProperty] public partial bool CanClose { get; set; }
    [ObservableProperty] public partial bool CanReopen { get; set; }
    [ObservableProperty] public partial bool CanEdit { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsStatement))] public partial bool IsCompact { get; set; }
    [ObservableProperty] public partial string? StatementHeading { get; set; }
    [ObservableProperty] public partial bool HasStatementMonths { get; set; }
    [ObservableProperty] public partial string? StatementMessage { get; set; }
    [ObservableProperty] public partial bool CanCopyBudget { get; set; }
    [ObservableProperty] public partial bool CanEditBudget { get; set; }
    [ObservableProperty] public partial bool CanCreateBudget { get; set; }
    [ObservableProperty] public partial string CopyBudgetLabel { get; set; } = "";
    [ObservableProperty] public partial string? RatesText { get; set; }
    [ObservableProperty] public partial string? MeasureSummary { get; set; }
    [ObservableProperty] public partial string? CloseLabel { get; set; }
    [ObservableProperty] public partial string? ReopenLabel { get; set; }
    [ObservableProperty] public partial bool IsEditingRates { get; set; }
    [ObservableProperty] public partial string? RatesInput { get; set; }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is IsStatement || (IsAccounts &amp;&amp;
    /// !IsCompact): the statement shows on the Statement tab, and also on the Accounts tab when the
    /// layout is not compact.
    /// </summary>
    public bool ShowsStatement => IsStatement || IsAccounts && !IsCompact;

    public event Action? Changed;

    public event Action<string>? OpenTrip;

    /// <summary>
    /// Each read of From or To evaluates Range() again.
    /// </summary>
    public string From => Range().From;

    public string To => Range().To;

    [RelayCommand]
    private void EditRates()
    {
        // _rates is set by LoadAsync, so this command needs a completed load first.
        RatesInput = Rates.Format(_rates!);
        IsEditingRates = true;
    }

    [RelayCommand]
    private void CancelRates()
        => IsEditingRates = false;

    [RelayCommand]
    private async Task SaveRatesAsync()
    {
        var rates = Rates.Parse(RatesInput);
        await using (var db = AppServices.OpenDb())
        {
            var rows = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
            {
                ["name"] = JsonSerializer.SerializeToElement("exchangeRates"),
                ["value"] = JsonSerializer.SerializeToElement(rates, Stores.SettingJson)
            };
            var writer = AppServices.WriterFor(db);
            // With no writer, this returns while the database is disposed, and nothing is saved or
            // reloaded. IsEditingRates stays true, so the editor remains open.
            if (writer == null)
                return;

            // The row key comes from the setting name, so saving replaces the single exchange-rate
            // setting rather than adding rows.
            await writer.EditAsync("setting", Mapping.SettingUid("exchangeRates"), rows);
        }
        IsEditingRates = false;
        await ReloadAsync();
    }

    public async Task LoadAsync()
    {
        var status = AppServices.Device.Status;
        // Writing needs a device that is neither Reader nor Waiting, plus a licence for the
        // Finance module. Account management below is a further restriction on top of CanEdit.
        CanEdit = status != DeviceStatus.Reader && status != DeviceStatus.Waiting
            && Licences.MayWrite(Module.Finance);
        CanManageAccounts = CanEdit && AccountSheetViewModel.MayManage(AppServices.Device.Status);
        LedgerData ledger;
        IReadOnlyList<ExchangeRate> rates;
        await using (var db = AppServices.OpenDb())
        {
            ledger = await Stores.LedgerAsync(db);
            _ledger = ledger;
            _receipts = await Receipts.AllAsync(db);
            _paid = await Stores.PaidBookingsAsync(db);
            var statements = await AccountStatements.RecordsAsync(db);
            _statements = new Dictionary<string, StoredStatement>(statements, StringComparer.Ordinal);
            _taxYears = await TaxYears.AllAsync(db);
            _budgets = await Stores.BudgetsAsync(db);
            rates = await Stores.ExchangeRatesAsync(db);
            _rates = rates;
        }
        _home = HomeCurrency();
        _rateTable = Rates.Table(rates);
        RatesText = rates.Count == 0 ? Loc.T("rates.none", _home)
            : Loc.T("rates.list", Rates.Format(rates), _home);
        // The old account number is captured before Clear so the same account can be reselected
        // after a reload.
        var selected = SelectedAccount?.Account.Number;
        AccountChoices.Clear();
        foreach (var account in ledger.Accounts)
            AccountChoices.Add(new AccountChoice(account));
        // If the previous account is gone, the first asset account is chosen, then the first
        // account of any kind. With no accounts, the selection is null.
        SelectedAccount = AccountChoices.FirstOrDefault(a => a.Account.Number == selected)
            ?? AccountChoices.FirstOrDefault(a => a.Account.Kind == AccountKind.Asset)
            ?? AccountChoices.FirstOrDefault();
        Summary = Loc.T("ledger.summary", ledger.Accounts.Count, ledger.Postings.Count,
            ledger.Journals.Count);
        HasNoAccounts = ledger.Accounts.Count == 0;
        ChartImport.Update(ledger);
        await Money.LoadAsync(ledger, _home!, CanEdit);
        await ShoppingLists.LoadAsync(Money.ProductsHeld, Money.Sellers, _home!, CanEdit);
        // The Retirement view converts amounts through this view model's Convert. Its callback
        // raises Changed and returns an already completed task.
        await Retirement.ShowAsync(ledger, _budgets!, _home!,
            (value, cur) => Convert(value, cur), CanEdit,
            () => { Changed?.Invoke(); return Task.CompletedTask; });
        // Refresh runs last so derived values read the freshly loaded fields.
        Refresh();
    }

    private async Task ReloadAsync()
    {
        await LoadAsync();
        // Changed is raised only after the load finishes, so listeners see the reloaded state.
        Changed?.Invoke();
    }

    public void Select(int number)
    {
        // An unknown number leaves the current selection unchanged.
        SelectedAccount = AccountChoices.FirstOrDefault(a => a.Account.Number == number)
            ?? SelectedAccount;
        Tab = IsCompact ? LedgerTab.Statement : LedgerTab.Accounts;
    }

    private async Task LoadAccountNoteAsync(int number, string title)
    {
        await using var db = AppServices.OpenDb();
        // This reads only the note path, without tracking. When no account has this number, the
        // path is null and is passed on as null.
        var path = await db.Accounts.AsNoTracking().Where(a => a.Number == number)
            .Select(a => a.NotePath).FirstOrDefaultAsync();
        await AccountNote.LoadAsync(db, NoteText.AboutAccount(number), path, title);
    }

    [RelayCommand]
    private void ShowTab(LedgerTab tab)
        => Tab = tab;

    [RelayCommand]
    private void ShowSpan(LedgerSpan span)
        => Span = span;

    /// <summary>
    /// Each step moves the anchor back by one span: one month, three months for a quarter, or one
    /// year for any other span.
    /// </summary>
    [RelayCommand]
    private void Previous()
        => Anchor = Span switch
        {
            LedgerSpan.Month => Anchor.AddMonths(-1),
            LedgerSpan.Quarter => Anchor.AddMonths(-3),
            _ => Anchor.AddYears(-1)
        };

    [RelayCommand]
    private void Next()
        => Anchor = Span switch
        {
            LedgerSpan.Month => Anchor.AddMonths(1),
            LedgerSpan.Quarter => Anchor.AddMonths(3),
            _ => Anchor.AddYears(1)
        };

    [RelayCommand]
    private void OpenAccount(ChartRow? row)
    {
        if (row == null)
            return;

        // Unlike Select, an account number that is not found sets the selection to null.
        SelectedAccount = AccountChoices.FirstOrDefault(a => a.Account.Number == row.Account.Number);
        if (IsCompact)
            Tab = LedgerTab.Statement;
    }

    [RelayCommand]
    private void NewPosting()
    {
        if (!CanEdit)
            return;

        var today = AppServices.Today;
        // Ordinal string comparison orders dates correctly only when they share a fixed-width,
        // year-first format. Today is used when it lies within From..To. Otherwise the date is To,
        // even when today is before From.
        var date = string.CompareOrdinal(today, From) >= 0
            && string.CompareOrdinal(today, To) <= 0 ? today : To;
        Sheet.OpenNew(_ledger!, date, SelectedAccount?.Account);
    }

    [RelayCommand]
    private void EditPosting(StatementLine? line)
    {
        // Only lines whose posting belongs to a journal entry can be edited.
        if (!CanEdit || line?.Posting.Entry is not { } entry)
            return;
        // All postings of the same entry are gathered in Line order, so the sheet edits the whole
        // entry and not just the clicked line.
        var lines = _ledger!.Postings.Where(p => p.Entry == entry)
            .OrderBy(p => p.Line).ToList();
        // The first line whose uid maps to a paid booking supplies that booking. Lines without a
        // uid are skipped, and the result is null when none match.
        var paid = lines
            .Select(l => l.Uid is { } uid ? _paid!.GetValueOrDefault(uid) : null)
            .FirstOrDefault(b => b != null);
        Sheet.OpenEdit(_ledger!, lines,
            _receipts!.GetValueOrDefault(entry), paid);
    }

    [RelayCommand]
    private void OpenOpenings()
    {
        if (CanEdit)
            Openings.Open(_ledger!);
    }

    [RelayCommand]
    private void OpenChartImport()
    {
        if (CanManageAccounts)
            ChartImport.Open(_ledger!, withTemplate: false);
    }

    [RelayCommand]
    private void OpenChartTemplate()
    {
        if (CanManageAccounts)
            ChartImport.Open(_ledger!, withTemplate: true);
    }

    [RelayCommand]
    private void NewAccount()
    {
        if (CanManageAccounts)
            AccountSheet.OpenNew(_ledger!, SelectedAccount?.Account.Kind ?? AccountKind.Asset);
    }

    [RelayCommand]
    private async Task EditAccountAsync()
    {
        if (!CanManageAccounts || SelectedAccount?.Account is not { } account)
            return;

        bool used;
        // The database is closed before the sheet opens. Only the used flag is carried over.
        await using (var db = AppServices.OpenDb())
            used = await AccountSheetViewModel.IsUsedAsync(db, account.Number);
        AccountSheet.OpenEdit(_ledger!, account, used);
    }

    [RelayCommand]
    private void OpenImport()
    {
        if (CanEdit)
            Import.Open(_ledger!, SelectedAccount?.Account);
    }

    [RelayCommand]
    private void EditBudget()
    {
        // The budget editor opens for the anchor's year, with the budget from CurrentBudget().
        if (CanEdit)
            BudgetEditor.Open(_ledger!, Anchor.Year, CurrentBudget(), null, _home!);
    }
}
