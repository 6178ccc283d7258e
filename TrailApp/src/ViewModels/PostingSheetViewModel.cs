/*
 * Drives the sheet that creates, edits, converts or deletes one journal entry, either a plain
 * posting between two accounts or a split of several legs against one header account. Each Open
 * method first calls Reset to load the ledger's open accounts and clear every field, then fills
 * the fields in. Most field-change hooks then call Update, which runs Build and redraws the
 * remaining amount and the balance preview. SaveAsync runs Build again, pairs the new postings
 * with the edited ones by position, and sends edits, adds and deletes through the writer before
 * writing the receipt list. _ledger, _editing and _after are shared across these steps and are set
 * only by the Open methods.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Trail.Engine.Ledger;
using Trail.Engine.Travel;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;

namespace TrailApp.ViewModels;

/// <summary>
/// The sheet for one journal entry: add new, edit, or convert from an imported
/// movement. The balance and a live preview come from Trail.Engine.Ledger.
/// </summary>
public partial class PostingSheetViewModel : EditSheet, IDocumentHolder
{
    /// <summary>
    /// Awaited after every successful save or delete, once the sheet has been closed.
    /// </summary>
    readonly Func<Task> _saved;
    /// <summary>
    /// The receipt paths the entry had when it was opened; SaveAsync writes the document list only
    /// when it differs from these in content or order.
    /// </summary>
    IReadOnlyList<string> _receipts = Array.Empty<string>();

    public PostingSheetViewModel(Func<Task> saved)
    {
        _saved = saved;
    }

    /// <summary>A receipt is added to a journal entry, never to the journal.</summary>
    public ObservableCollection<DocumentItem> Documents { get; } = new();

    public ObservableCollection<AccountChoice> Accounts { get; } = new();
    public ObservableCollection<SplitLegViewModel> Legs { get; } = new();

    /// <summary>What the posting would change, shown before anything is saved.</summary>
    [NotAnEdit]
    public ObservableCollection<PreviewLine> Preview { get; } = new();

    /// <summary>
    /// Preview changes do not raise this property by themselves, so Update raises it after clearing
    /// and after refilling.
    /// </summary>
    public bool HasPreview => Preview.Count > 0;

    [ObservableProperty]
    bool isNew = true;

    [ObservableProperty]
    DateTime? day;

    [ObservableProperty]
    string amountText = "";

    [ObservableProperty]
    string currency = "";

    partial void OnDayChanged(DateTime? value) => Update();
    partial void OnAmountTextChanged(string value) => Update();

    [ObservableProperty]
    AccountChoice? debit;

    [ObservableProperty]
    AccountChoice? credit;

    partial void OnDebitChanged(AccountChoice? value)
    {
        // Currency is filled only while it is still blank, so a loaded or typed currency stays;
        // OpenEdit sets Currency before Debit and Credit for this reason. Choosing a EUR debit on
        // an empty sheet gives EUR, and a later CHF credit leaves it.
        if (string.IsNullOrWhiteSpace(Currency) && value?.Account.Currency is { } accountCurrency)
            Currency = accountCurrency;

        Update();
    }

    partial void OnCreditChanged(AccountChoice? value)
    {
        if (string.IsNullOrWhiteSpace(Currency) && value?.Account.Currency is { } accountCurrency)
            Currency = accountCurrency;

        Update();
    }
    [ObservableProperty]
    string text = "";

    [ObservableProperty]
    string reference = "";

    [ObservableProperty]
    bool isForeign;

    [ObservableProperty]
    string counterAmountText = "";

    [ObservableProperty]
    string counterCurrency = "";

    partial void OnIsForeignChanged(bool value) => Update();
    partial void OnCounterAmountTextChanged(string value) => Update();
    partial void OnCounterCurrencyChanged(string value) => Update();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsDebit), nameof(ShowsCredit))]
    bool isSplit;

    partial void OnIsSplitChanged(bool value)
    {
        // Two legs are seeded only when none exist. The first takes the account on the legs' side
        // and the whole amount, so the entry still sums. OpenSplitForImport and OpenEdit add their
        // legs before setting IsSplit, so this seeding is skipped there.
        if (value && Legs.Count == 0)
        {
            Legs.Add(new SplitLegViewModel(Update, Accounts) { Account = Side == SplitSide.Debit ? Debit : Credit, AmountText = AmountText });
            Legs.Add(new SplitLegViewModel(Update, Accounts));
        }

        Update();
    }

    /// <summary>
    /// Debit means the legs are debits and Credit is the single header account; Credit means the
    /// reverse.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsDebit), nameof(ShowsCredit), nameof(LegsAreDebits))]
    SplitSide side = SplitSide.Debit;

    partial void OnSideChanged(SplitSide value) => Update();

    [ObservableProperty]
    string rest = "";

    [ObservableProperty]
    string message = "";

    [ObservableProperty]
    string journalText = "";

    [ObservableProperty]
    string? importKey;

    /// <summary>
    /// In a split only the header field is shown: Debit when the legs are credits, Credit when they
    /// are debits.
    /// </summary>
    public bool ShowsDebit => !IsSplit || Side == SplitSide.Credit;
    public bool ShowsCredit => !IsSplit || Side == SplitSide.Debit;

    /// <summary>True when the parts of a split are debits and the money account
    /// the one credit, that is when the money has left.</summary>
    public bool LegsAreDebits
    {
        get => Side == SplitSide.Debit;
        set => Side = value ? SplitSide.Debit : SplitSide.Credit;
    }

    /// <summary>
    /// Replaced by Reset; it stays empty until the first Open call.
    /// </summary>
    Trail.Engine.Ledger.LedgerData _ledger = new(Array.Empty<Account>(), Array.Empty<Journal>());
    /// <summary>
    /// The stored postings of the entry being edited, in the order received. SaveAsync pairs them
    /// by index with the built postings, and Update leaves them out of the balance after the
    /// change.
    /// </summary>
    IReadOnlyList<Posting> _editing = Array.Empty<Posting>();

    /// <summary>What to run once a split that arrived as an imported movement has been saved
    /// — the bank line it came from becomes entered, as a plain entry does as it saves.</summary>
    Func<Task>? _after;

    /// <summary>The booking whose bill the entry pays, so that it can be shown and opened.</summary>
    [ObservableProperty]
    string tripBooking = "";

    [ObservableProperty]
    bool hasTripBooking;

    [ObservableProperty]
    bool canOpenTrip;

    /// <summary>
    /// Set only from a paid booking in OpenEdit and cleared by Reset.
    /// </summary>
    string? _tripPath;

    /// <summary>Opens the trip that the entry pays a bill of.</summary>
    public Action<string>? OpenTripPath { get; set; }

    /// <summary>
    /// A new entry, with the day already at hand and, from an account of the kind the
    /// posting will touch, that account chosen.
    /// </summary>
    public void OpenNew(Trail.Engine.Ledger.LedgerData ledger, string day, Account? from = null)
    {
        Reset(ledger);
        IsNew = true;
        Day = Date(day);
        // Only an expense or income account is preselected, and only as the credit. If that
        // account is closed, no open choice matches and Credit stays empty.
        if (from is { Kind: AccountKind.Expense or AccountKind.Income })
            Credit = Accounts.FirstOrDefault(a => a.Account.Number == from.Number);
        IsOpen = true;
        Update();
        Settled();
    }

    /// <summary>
    /// An imported movement that does not fit two accounts becomes a split between
    /// them — the extra parts having left the money account together.
    /// </summary>
    public void OpenSplitForImport(Trail.Engine.Ledger.LedgerData ledger, string day, decimal amount,
        int account, bool moneyLeft, string text, string key, int legs, Func<Task> after)
    {
        Reset(ledger);
        IsNew = true;
        _after = after;
        Day = Date(day);
        AmountText = amount.ToString("0.00", CultureInfo.InvariantCulture);
        Text = text;
        ImportKey = key;
        // At least two legs are created even when legs is 0 or 1, so that Build's two-leg minimum
        // can be met.
        for (var i = 0; i < Math.Max(2, legs); i++)
            Legs.Add(new SplitLegViewModel(Update, Accounts));
        IsSplit = true;
        // Money that left makes the legs debits and the imported account the credit header;
        // otherwise the legs are credits and the account is the debit.
        Side = moneyLeft ? SplitSide.Debit : SplitSide.Credit;
        var chosen = Accounts.FirstOrDefault(a => a.Account.Number == account);
        // An unknown or closed account gives null here, which leaves the header empty for Build to
        // report.
        if (moneyLeft) Credit = chosen; else Debit = chosen;
        IsOpen = true;
        Update();
        Settled();
    }

    /// <summary>An existing entry, shown exactly as it stands: a split is opened as one.</summary>
    public void OpenEdit(Trail.Engine.Ledger.LedgerData ledger, IReadOnlyList<Posting> entry,
        IReadOnlyList<string>? receipts = null, PaidBooking? trip = null)
    {
        Reset(ledger);
        IsNew = false;
        _editing = entry;
        // CanOpenTrip is fixed at this point, so OpenTripPath must already be set for the trip
        // link to work.
        if (trip is not null)
        {
            var booking = trip.Booking;
            var money = Formats.Money(booking.Amount, booking.Currency);
            TripBooking = money.Length > 0
                ? Loc.T("money.tripBookingAmount", booking.TripTitle ?? "", booking.Title, money)
                : Loc.T("money.tripBooking", booking.TripTitle ?? "", booking.Title);
            HasTripBooking = true;
            _tripPath = trip.TripPath;
            CanOpenTrip = _tripPath is not null && OpenTripPath is not null;
        }
        _receipts = receipts ?? Array.Empty<string>();
        foreach (var path in _receipts)
            Documents.Add(DocumentItem.Of(path));
        // The entry must hold at least one posting, because an empty list throws at entry[0].
        var first = entry[0];
        Day = Date(first.Date);
        Currency = first.Currency ?? "";
        Reference = first.Reference ?? "";
        ImportKey = first.ImportKey;
        if (first.CounterAmount is { } counter)
        {
            IsForeign = true;
            CounterAmountText = counter.ToString("0.00", CultureInfo.InvariantCulture);
            CounterCurrency = first.CounterCurrency ?? "";
        }
        var split = Trail.Engine.Ledger.JournalText.ReadSplit(entry);
        // A single posting always opens as a plain entry, even if ReadSplit finds a split in it.
        if (entry.Count > 1 && split is not null)
        {
            Text = first.SplitOf ?? "";
            foreach (var leg in split.Legs)
                Legs.Add(new SplitLegViewModel(Update, Accounts)
                {
                    Account = Choice(leg.Account),
                    AmountText = leg.Amount.ToString("0.00", CultureInfo.InvariantCulture),
                    Text = leg.Text == Text ? "" : leg.Text,
                });
            IsSplit = true;
            // The header is whichever side split carries: when it has no debit, the legs are
            // debits and Credit is the header.
            Side = split.Debit is null ? SplitSide.Debit : SplitSide.Credit;
            Debit = Choice(split.Debit);
            Credit = Choice(split.Credit);
            AmountText = split.Amount.ToString("0.00", CultureInfo.InvariantCulture);
        }
        else
        {
            Debit = Choice(first.Debit);
            Credit = Choice(first.Credit);
            Text = first.Text;
            AmountText = first.Amount.ToString("0.00", CultureInfo.InvariantCulture);
        }
        IsOpen = true;
        Update();
        Settled();
    }

    void Reset(Trail.Engine.Ledger.LedgerData ledger)
    {
        _ledger = ledger;
        _editing = Array.Empty<Posting>();
        _after = null;
        Accounts.Clear();
        // Only accounts without a Closed value are offered. Choice falls back to the full ledger,
        // so an edited entry on a closed account still shows that account.
        foreach (var account in ledger.Accounts.Where(a => a.Closed is null))
            Accounts.Add(new AccountChoice(account));
        Legs.Clear();
        Preview.Clear();
        Documents.Clear();
        _receipts = Array.Empty<string>();
        TripBooking = "";
        HasTripBooking = CanOpenTrip = false;
        _tripPath = null;
        Debit = Credit = null;
        AmountText = Currency = Text = Reference = CounterAmountText = CounterCurrency = Message = Rest = "";
        IsForeign = IsSplit = false;
        Side = SplitSide.Debit;
        ImportKey = null;
    }

    [RelayCommand]
    void OpenTrip()
    {
        // Both a path and a handler are needed; the sheet closes before the trip opens.
        if (_tripPath is not { } path || OpenTripPath is null)
            return;

        IsOpen = false;
        OpenTripPath(path);
    }

    /// <summary>
    /// Returns null for a null or unknown number. For a closed account it builds a new choice that
    /// is not in Accounts.
    /// </summary>
    AccountChoice? Choice(int? number) => number is null
        ? null
        : Accounts.FirstOrDefault(a => a.Account.Number == number)
          ?? _ledger.Accounts.Where(a => a.Number == number).Select(a => new AccountChoice(a)).FirstOrDefault();

    [RelayCommand]
    void Cancel() => Unsaved.Leave();

    [RelayCommand]
    void AddLeg()
    {
        Legs.Add(new SplitLegViewModel(Update, Accounts));
        Update();
    }

    [RelayCommand]
    void RemoveLeg(SplitLegViewModel? leg)
    {
        if (leg is not null) Legs.Remove(leg);
        Update();
    }

    void Update()
    {
        // Skips work on a closed sheet that has no legs or accounts yet, as when Reset clears
        // fields before the sheet opens.
        if (!IsOpen && Legs.Count == 0 && Debit is null && Credit is null)
            return;
        var amount = ParseAmount(AmountText);
        if (IsSplit)
        {
            var legs = Legs.Sum(l => l.Amount ?? 0m);
            // With no parsable total, the rest is zero. For example, a total of 100 with legs of
            // 60 and 30 shows a rest of 10.
            var rest = (amount ?? legs) - legs;
            Rest = rest == 0 ? Loc.T("posting.restNone") : Loc.T("posting.rest", Formats.Money(rest));
        }
        // Names the month of Day in yyyy-MM form, or stays blank without a day.
        JournalText = Day is { } d ? Loc.T("posting.journal", d.ToString("yyyy-MM", CultureInfo.InvariantCulture)) : "";
        Preview.Clear();
        OnPropertyChanged(nameof(HasPreview));
        // Build's problems are ignored here; an invalid entry just leaves the preview empty.
        var entry = Build(out _);
        if (entry is null) return;
        // The ledger without the postings being edited, matched by Uid, so an edited amount is not
        // counted twice.
        var after = _ledger.Postings.Where(p => !_editing.Any(e => e.Uid == p.Uid)).ToList();
        // Every account the entry would touch, however many parts it has.
        foreach (var number in entry.SelectMany(p => new[] { p.Debit, p.Credit })
                     .Concat(_editing.SelectMany(p => new[] { p.Debit, p.Credit }))
                     .OfType<int>().Distinct().Order())
        {
            var account = _ledger.Accounts.FirstOrDefault(a => a.Number == number);
            if (account is null) continue;
            // Before comes from the whole ledger, after from the ledger without the edited
            // postings plus the new ones.
            var before = Balances.BalanceAt(_ledger.Postings, account);
            var changed = Balances.BalanceAt(after.Concat(entry), account);
            Preview.Add(new PreviewLine($"{number} {Titles.Of(account)}",
                Formats.Money(before), Formats.Money(changed)));
        }
        OnPropertyChanged(nameof(HasPreview));
    }

    /// <summary>What is saved: a split is sent as its parts, one posting for each part.</summary>
    IReadOnlyList<Posting>? Build(out IReadOnlyList<string> problems)
    {
        var messages = new List<string>();
        problems = messages;
        var date = Day?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
        var accounts = _ledger.Accounts;
        // The counter amount is kept only when the entry is foreign and the amount parses, and the
        // counter currency only together with it. Split postings drop both.
        var counter = IsForeign ? ParseAmount(CounterAmountText) : null;
        var counterCurrency = IsForeign && counter is not null ? Upper(CounterCurrency) : null;
        if (!IsSplit)
        {
            var draft = new PostingDraft(date, Debit?.Account.Number, Credit?.Account.Number,
                ParseAmount(AmountText), Currency, Text);
            // Each problem code from the draft becomes a localized key of the form problem.Code.
            messages.AddRange(draft.Problems(accounts).Select(p => Loc.T($"problem.{p}")));
            if (messages.Count > 0) return null;
            return new[]
            {
                draft.ToPosting() with
                {
                    Reference = Blank(Reference),
                    CounterAmount = counter,
                    CounterCurrency = counterCurrency,
                    ImportKey = ImportKey,
                },
            };
        }
        // A split is validated here rather than by PostingDraft, and every problem is gathered
        // before returning null.
        if (date.Length == 0)
            messages.Add(Loc.T("problem.NoDate"));
        var header = Side == SplitSide.Debit ? Credit : Debit;
        if (header is null)
            messages.Add(Side == SplitSide.Debit ? Loc.T("problem.UnknownCredit") : Loc.T("problem.UnknownDebit"));
        // Rows with neither an account nor amount text are ignored, so blank extra rows do not
        // fail validation.
        var filled = Legs.Where(l => l.Account is not null || l.AmountText.Trim().Length > 0).ToList();
        if (filled.Count < 2)
            messages.Add(Loc.T("posting.fewLegs"));
        if (filled.Any(l => l.Account is null))
            messages.Add(Loc.T("posting.legAccount"));
        // The pattern matches a null, zero or negative amount.
        if (filled.Any(l => l.Amount is not > 0))
            messages.Add(Loc.T("problem.NoAmount"));
        if (header is not null && filled.Any(l => l.Account?.Account.Number == header.Account.Number))
            messages.Add(Loc.T("problem.SameAccount"));
        var legs = filled.Sum(l => l.Amount ?? 0);
        // The total is checked only when it parses, so a blank total lets the legs set the sum.
        // The comparison is in cents: a total of 100.00 against legs of 60 and 39.99 reports 0.01.
        if (ParseAmount(AmountText) is { } amount && Balances.RoundCents(amount) != Balances.RoundCents(legs))
            messages.Add(Loc.T("posting.doesNotSum", Formats.Money(amount - legs)));
        if (messages.Count > 0) return null;
        var whole = Text.Trim();
        // Each filled leg becomes one posting between the leg's account and the header. SplitOf
        // holds the whole text, which OpenEdit reads back as the entry text.
        return filled.Select(leg => new Posting
        {
            Date = date,
            Debit = Side == SplitSide.Debit ? leg.Account!.Account.Number : header!.Account.Number,
            Credit = Side == SplitSide.Debit ? header!.Account.Number : leg.Account!.Account.Number,
            Amount = Balances.RoundCents(leg.Amount!.Value),
            Currency = Upper(Currency),
            Text = leg.Text.Trim().Length > 0 ? leg.Text.Trim() : whole,
            Reference = Blank(Reference),
            CounterAmount = null,
            CounterCurrency = null,
            SplitOf = whole,
            ImportKey = ImportKey,
        }).ToList();
    }

    [RelayCommand]
    async Task SaveAsync()
    {
        var postings = Build(out var problems);
        if (postings is null)
        {
            // Repeated messages are shown once, and the sheet stays open.
            Message = string.Join(" ", problems.Distinct());
            return;
        }
        await using var db = AppServices.OpenDb();
        // Without a writer nothing is saved and the sheet stays open.
        if (AppServices.WriterFor(db) is not { } writer)
            return;
        // One guid holds every part of a split together.
        var entry = _editing.FirstOrDefault()?.Entry ?? Guid.CreateVersion7();
        for (var i = 0; i < postings.Count; i++)
        {
            var fields = Writes.PostingFields(postings[i], entry);
            // Posting i updates _editing[i] when that has a Uid, sending only fields whose JSON
            // text differs. Postings beyond the old count are added.
            if (i < _editing.Count && _editing[i].Uid is { } uid)
            {
                var before = Writes.PostingFields(_editing[i], entry);
                var changed = fields
                    .Where(f => !before.TryGetValue(f.Key, out var was) || was.GetRawText() != f.Value.GetRawText())
                    .ToDictionary(f => f.Key, f => f.Value);
                if (changed.Count > 0)
                    await writer.EditAsync("posting", uid, changed);
            }
            else
                await writer.AddAsync("posting", fields);
        }
        // Old parts beyond the new count are deleted, so editing a three-part split down to two
        // deletes the third.
        foreach (var part in _editing.Skip(postings.Count))
            if (part.Uid is { } uid)
                await writer.DeleteAsync("posting", uid);
        var paths = Documents.Select(d => d.Path).ToList();
        // The receipt record is keyed by an id derived from the entry guid and is written only
        // when the paths changed.
        if (!paths.SequenceEqual(_receipts))
            await writer.EditAsync("receipts", Mapping.ReceiptsUid(entry), new Dictionary<string, System.Text.Json.JsonElement>
            {
                ["entry"] = Json(Receipts.Key(entry)),
                ["documentPaths"] = Json(paths),
            });
        IsOpen = false;
        await _saved();
        // _after runs after _saved, so an imported line is marked only once the entry is stored.
        if (_after is not null)
            await _after();
    }

    static System.Text.Json.JsonElement Json<T>(T value) => System.Text.Json.JsonSerializer.SerializeToElement(value);

    [RelayCommand]
    async Task AddDocumentAsync()
    {
        if (AppServices.Picker is not { } picker)
            return;
        var path = await picker.PickFileAsync(Loc.T("documents.pick"), "*");
        if (path is null)
            return;
        try
        {
            // The attachment goes into the folder for the entry's day, or for today when no day is
            // set.
            var day = Day?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? AppServices.Today;
            Documents.Add(DocumentItem.Of(
                AppServices.AddAttachment(path, Receipts.Folder(day))));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Message = Loc.T("documents.addFailed", e.Message);
        }
    }

    [RelayCommand]
    void RemoveDocument(DocumentItem? item)
    {
        if (item is not null) Documents.Remove(item);
    }

    [RelayCommand]
    Task OpenDocumentAsync(DocumentItem? item) => DocumentItem.OpenAsync(item);

    [RelayCommand]
    async Task DeleteAsync()
    {
        // A new entry has nothing stored, so there is nothing to delete. Otherwise every part with
        // a Uid is deleted.
        if (IsNew)
            return;
        await using var db = AppServices.OpenDb();
        if (AppServices.WriterFor(db) is not { } writer)
            return;
        foreach (var part in _editing)
            if (part.Uid is { } uid)
                await writer.DeleteAsync("posting", uid);
        IsOpen = false;
        await _saved();
    }

    /// <summary>
    /// An amount as the user wrote it, with or without a thousands grouping — the
    /// Swiss apostrophe and the spaces and apostrophes that register it as
    /// thousands — for either the comma of Switzerland or the dot of a machine.
    /// </summary>
    public static decimal? ParseAmount(string text)
    {
        // For example, "1'234,50" becomes "1234.50", which is 1234.50. "1,234.50" becomes
        // "1.234.50", which does not parse, so the result is null.
        var normalised = text.Trim()
            .Replace("'", "", StringComparison.Ordinal)
            .Replace("’", "", StringComparison.Ordinal)
            .Replace(" ", "", StringComparison.Ordinal)
            .Replace("\u00A0", "", StringComparison.Ordinal)
            .Replace(',', '.');
        return decimal.TryParse(normalised, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Only an exact yyyy-MM-dd string parses; anything else gives null and leaves Day empty.
    /// </summary>
    static DateTime? Date(string iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day
            : null;

    /// <summary>
    /// Whitespace-only text becomes null, and other text is trimmed.
    /// </summary>
    static string? Blank(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// Currency codes are trimmed and upper-cased invariantly, and blank codes become null.
    /// </summary>
    static string? Upper(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim().ToUpperInvariant();
}
