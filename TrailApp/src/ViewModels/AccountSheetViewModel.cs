using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// The add/edit sheet for one ledger account. A new account needs its number, title and kind; an existing
/// account keeps its number and kind. The opening balance appears only for a balance-sheet account; delete
/// is offered only while nothing has touched the account.
/// </summary>
public partial class AccountSheetViewModel : EditSheet
{
    private readonly Func<Task> saved;
    private LedgerData _ledger = new([], []);
    private Account? _account;     // null for a new account
    private string _suggested = "";

    public AccountSheetViewModel(Func<Task> saved) => this.saved = saved;

    /// Whether this device holds the ledger and may write this account; needed where writes are offered.
    public static bool MayManage(DeviceStatus status) =>
        status is DeviceStatus.Alone or DeviceStatus.Owner or DeviceStatus.Editor;

    /// The kinds a new account may have.
    public IReadOnlyList<AccountKindChoice> Kinds { get; } =
    [
        new(AccountKind.Asset), new(AccountKind.Liability), new(AccountKind.Income), new(AccountKind.Expense)
    ];

    /// The ledger's existing groups, to pick from or to name a new one.
    public IReadOnlyList<string> Groups { get; private set; } = [];

    /// Whether this is a new account rather than an existing one. Affects what saving writes; the same
    /// sheet does both.
    [ObservableProperty][property: NotAnEdit] private bool isNew;

    [ObservableProperty] private string numberText = "";
    [ObservableProperty] private string name = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HoldsOpening))] private AccountKindChoice? kind;
    [ObservableProperty] private string group = "";
    [ObservableProperty] private string currency = "";
    [ObservableProperty] private string iban = "";
    [ObservableProperty] private string bankAccount = "";

    /// The opening balance as shown; it counts only while HoldsOpening.
    [ObservableProperty] private string openingText = "";
    /// The day the opening balance holds from.
    [ObservableProperty] private DateTime? openingDay;
    /// The day this account was closed.
    [ObservableProperty] private DateTime? closedDay;

    /// Whether an opening balance is entered here: only for a balance-sheet account.
    public bool HoldsOpening => Kind?.Kind is AccountKind.Asset or AccountKind.Liability;

    /// Whether postings, budgets or statements name this account now; while new, this is false.
    [ObservableProperty][property: NotAnEdit] private bool isUsed;

    /// Whether nothing has touched this account, and it may be deleted; delete refuses
    /// otherwise whatever the screen says.
    public bool CanDelete => !IsNew && !IsUsed;

    /// Whether the sheet is asking to delete this account.
    [ObservableProperty][property: NotAnEdit] private bool isConfirmingDelete;

    [ObservableProperty] private string message = "";

    public void OpenNew(LedgerData ledger, AccountKind kind = AccountKind.Asset)
    {
        Fill(ledger, null, used: false);
        _suggested = "";
        Kind = Kinds.First(k => k.Kind == kind);
        // A new account defaults to the currency most accounts use; an empty string when none has
        // one.
        Currency = ledger.Accounts
            .Where(a => a.Currency is not null)
            .GroupBy(a => a.Currency!)
            .OrderByDescending(g => g.Count()).Select(g => g.Key)
            .FirstOrDefault() ?? "";
        IsOpen = true;
    }

    public void OpenEdit(LedgerData ledger, Account account, bool used)
    {
        Fill(ledger, account, used);
        IsOpen = true;
    }

    private void Fill(LedgerData ledger, Account? account, bool used)
    {
        _ledger = ledger;
        _account = account;
        IsNew = account is null;
        IsUsed = used;
        IsConfirmingDelete = false;
        Message = "";
        // Empty groups are dropped, and duplicates compare ordinally so names differing only in
        // case both stay; only the display order follows the current culture.
        Groups = [.. ledger.Accounts
            .Select(a => a.Group).Where(g => g.Length > 0).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.CurrentCulture)];
        // Groups has a private setter and no change notification of its own, so the view is told
        // here.
        OnPropertyChanged(nameof(Groups));

        NumberText = account?.Number.ToString(CultureInfo.InvariantCulture) ?? "";
        Name = account is null ? "" : ChartFile.NameOf(account);
        Kind = account is null ? null : Kinds.First(k => k.Kind == account.Kind);
        Group = account?.Group ?? "";
        Currency = account?.Currency ?? "";
        Iban = account?.Iban ?? "";
        BankAccount = account?.BankAccount ?? "";
        // A zero opening shows as an empty box rather than 0.00.
        OpeningText = account is null || account.Opening == 0m
            ? "" : account.Opening.ToString("0.00", CultureInfo.InvariantCulture);
        // A new account takes its opening day from the first account that has one, so openings
        // share a day unless changed.
        OpeningDay = Day(account?.OpeningDate ?? ledger.Accounts.Select(a => a.OpeningDate).FirstOrDefault(d => d is not null));
        ClosedDay = Day(account?.Closed);
    }

    [RelayCommand] private void Cancel() => Unsaved.Leave();

    /// Closes the account as of today.
    [RelayCommand] private void CloseToday() => ClosedDay = DateTime.ParseExact(AppServices.Today, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// Lets the account be used again.
    [RelayCommand] private void Reopen() => ClosedDay = null;

    [RelayCommand]
    private async Task SaveAsync()
    {
        string? complaint = Check();
        if (complaint is not null) { Message = complaint; return; }

        // An existing account keeps its number, so the text is parsed only for a new one; Check
        // has already proven it parses as a positive integer.
        int number = _account?.Number
            ?? int.Parse(NumberText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture);
        AccountKind kind = Kind!.Kind;
        Dictionary<string, object?> fields = Fields(number, kind);
        // A new account is always written; an unchanged existing account skips the database and
        // only closes the sheet.
        if (_account is null || fields.Count > 0)
        {
            await using TrailDb db = AppServices.OpenDb();
            IRecordWriter? writer = AppServices.WriterFor(db);
            // No writer means this device can only read the ledger; nothing is written.
            if (writer is null) { Message = Loc.T("account.reader"); return; }
            Guid uid = Mapping.AccountUid(number);
            // A number whose account was deleted keeps its tombstone, and the uid comes from the
            // number alone, so reusing it would write onto the deleted record.
            if (_account is null && await db.Tombstones.FindAsync("account", uid.ToString()) is not null)
            {
                Message = Loc.T("account.numberDeleted", number);
                return;
            }
            await writer.EditAsync("account", uid,
                fields.ToDictionary(f => f.Key, f => System.Text.Json.JsonSerializer.SerializeToElement(f.Value)));
        }
        IsOpen = false;
        await saved();
    }

    /// What is wrong with the entry, or null when it saves.
    private string? Check()
    {
        // The licence is checked before anything else, so an unlicensed user sees that first.
        if (!Licences.MayWrite(Module.Finance)) return Licences.Refusal(Loc.T("chartImport.needsLicence"));
        if (_account is null)
        {
            // NumberStyles.None rejects signs, spaces within the text and separators, so only
            // plain digits pass; zero is refused separately.
            if (!int.TryParse(NumberText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int number) || number <= 0)
                return Loc.T("account.badNumber", NumberText.Trim());
            Account? taken = _ledger.Accounts.FirstOrDefault(a => a.Number == number);
            if (taken is not null) return Loc.T("account.numberTaken", number, Titles.Of(taken));
            if (Kind is null) return Loc.T("account.noKind");
        }
        if (Name.Trim().Length == 0) return Loc.T("account.noName");
        string currency = Currency.Trim();
        // An empty currency is allowed; otherwise it must be exactly three ASCII letters, in
        // either case.
        if (currency.Length > 0 && (currency.Length != 3 || !currency.All(char.IsAsciiLetter)))
            return Loc.T("chartImport.problem.badCurrency", currency);
        // The opening text is ignored for income and expense accounts, whatever it holds.
        if (HoldsOpening && OpeningText.Trim().Length > 0
            && PostingSheetViewModel.ParseAmount(OpeningText) is null)
            return Loc.T("account.badOpening", OpeningText.Trim());
        return null;
    }

    /// The data values that differ from the account as it was. A new account lists those it holds.
    private Dictionary<string, object?> Fields(int number, AccountKind kind)
    {
        string title = Name.Trim();
        string group = Group.Trim();
        string? currency = Blank(Currency.Trim().ToUpperInvariant());
        string? iban = Blank(Iban.Trim());
        string? bank = Blank(BankAccount.Trim());
        bool holds = kind is AccountKind.Asset or AccountKind.Liability;
        decimal opening = holds ? Balances.RoundCents(PostingSheetViewModel.ParseAmount(OpeningText) ?? 0m) : 0m;
        // No opening date is stored while there is no opening amount, unless the account already
        // had one, so that date is then carried through the comparison below.
        string? openingDate = opening == 0m && _account?.OpeningDate is null ? null : Iso(OpeningDay);
        string? closed = Iso(ClosedDay);
        string fullTitle = number.ToString(CultureInfo.InvariantCulture) + " " + title;

        if (_account is not { } a)
        {
            Dictionary<string, object?> fresh = new()
            {
                ["number"] = number,
                ["title"] = fullTitle,
                ["kind"] = kind.ToString().ToLowerInvariant(),
                ["group"] = group,
            };
            if (currency is not null) fresh["currency"] = currency;
            if (iban is not null) fresh["iban"] = iban;
            if (bank is not null) fresh["bankAccount"] = bank;
            if (opening != 0m)
            {
                fresh["opening"] = opening;
                if (openingDate is not null) fresh["openingDate"] = openingDate;
            }
            if (closed is not null) fresh["closed"] = closed;
            return fresh;
        }

        Dictionary<string, object?> changes = [];
        // The stored title is the number followed by the name, so the name alone is compared and
        // the full title written.
        if (title != ChartFile.NameOf(a)) changes["title"] = fullTitle;
        if (group != a.Group) changes["group"] = group;
        // Currency was upper-cased above, so a change of case alone in the entry counts as no
        // change when the stored code is upper case.
        if (!string.Equals(currency, a.Currency, StringComparison.Ordinal)) changes["currency"] = currency;
        if (iban != a.Iban) changes["iban"] = iban;
        if (bank != a.BankAccount) changes["bankAccount"] = bank;
        // Opening fields are compared only for balance-sheet accounts; for other kinds the opening
        // is forced to zero and never written.
        if (holds && opening != a.Opening) changes["opening"] = opening;
        if (holds && openingDate != a.OpeningDate) changes["openingDate"] = openingDate;
        if (closed != a.Closed) changes["closed"] = closed;
        return changes;
    }

    [RelayCommand] private void AskDelete() => IsConfirmingDelete = CanDelete;

    [RelayCommand] private void KeepAccount() => IsConfirmingDelete = false;

    [RelayCommand]
    private async Task DeleteAsync()
    {
        IsConfirmingDelete = false;
        // CanDelete is checked again here, since the command may run even when the button shows
        // otherwise.
        if (_account is not { } account || !CanDelete) return;
        if (!Licences.MayWrite(Module.Finance))
        {
            Message = Licences.Refusal(Loc.T("chartImport.needsLicence"));
            return;
        }
        await using TrailDb db = AppServices.OpenDb();
        IRecordWriter? writer = AppServices.WriterFor(db);
        if (writer is null) { Message = Loc.T("account.reader"); return; }
        // Re-checked when acted on: another device may have posted here since this sheet opened.
        if (await IsUsedAsync(db, account.Number))
        {
            // Recording the use hides delete from now on, because CanDelete follows IsUsed.
            IsUsed = true;
            Message = Loc.T("account.usedNow");
            return;
        }
        await writer.DeleteAsync("account", Mapping.AccountUid(account.Number));
        IsOpen = false;
        await saved();
    }

    /// Whether any posting, budget line or statement record names this account; delete is never allowed
    /// after. Statement records are keyed by the account number followed by a slash.
    public static async Task<bool> IsUsedAsync(TrailDb db, int number)
    {
        if (await db.Postings.AnyAsync(p => p.Debit == number || p.Credit == number)) return true;
        if ((await Stores.BudgetsAsync(db)).Any(b => b.Budget.Lines.Any(l => l.Account == number))) return true;
        // The slash keeps account 12 from matching statements for 120 or 1234.
        string prefix = number.ToString(CultureInfo.InvariantCulture) + "/";
        return (await AccountStatements.RecordsAsync(db)).Keys
            .Any(k => k.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// The lowest unused number in the range for this kind, or null when the range is spent.
    public static int? SuggestNumber(IEnumerable<Account> accounts, AccountKind kind)
    {
        if (Chart.DefaultNumberRanges.FirstOrDefault(r => r.Kind == kind) is not { } range) return null;
        HashSet<int> used = [.. accounts.Select(a => a.Number)];
        // Start just past the highest number used in the range, so new accounts follow the
        // existing ones; with none used, this is From - 1 and the search starts at From. Example:
        // range 1000-1999 with 1000, 1001 and 1005 used gives 1006.
        int lowest = used.Where(n => n >= range.From && n <= range.To).DefaultIfEmpty(range.From - 1).Max();
        for (int n = lowest + 1; n <= range.To; n++) if (!used.Contains(n)) return n;
        // When the top of the range is full, fall back to the gaps below the highest used number;
        // null only when every number in the range is taken.
        for (int n = range.From; n < lowest; n++) if (!used.Contains(n)) return n;
        return null;
    }

    private static string? Blank(string text) => text.Length == 0 ? null : text;

    private static string? Iso(DateTime? day) => day?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static DateTime? Day(string? iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime day)
            ? day : null;

    /// Offers the next free number again while this is a new account and untouched; editing what was
    /// entered is not overwritten.
    partial void OnKindChanged(AccountKindChoice? value)
    {
        // Re-suggest only while the number is empty or still holds the last suggestion; anything
        // the user typed stays. OpenNew clears _suggested first, so setting Kind there always
        // fills a fresh suggestion.
        if (!IsNew || value is null || (NumberText.Length > 0 && NumberText != _suggested)) return;
        _suggested = SuggestNumber(_ledger.Accounts, value.Kind)?.ToString(CultureInfo.InvariantCulture) ?? "";
        NumberText = _suggested;
    }

    /// <summary>
    /// CanDelete has no backing field, so both of its inputs raise its change notice.
    /// </summary>
    partial void OnIsNewChanged(bool value) => OnPropertyChanged(nameof(CanDelete));

    partial void OnIsUsedChanged(bool value) => OnPropertyChanged(nameof(CanDelete));
}
