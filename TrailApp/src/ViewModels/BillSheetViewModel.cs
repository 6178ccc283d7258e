using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Engine.Money;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>The non-purchase bill sheet ("anything to pay", "+ More") and, being the common ground,
/// every costing except an ordinary purchase — rent, a utility bill, a professional fee, tax, insurance, a salary run or asset hire.
/// The three buttons that open it just differ.</summary>
public partial class BillSheetViewModel : MoneySheetViewModel
{
    [ObservableProperty] private bool isOutgoing;
    [ObservableProperty] private DateTime? issueDate;
    [ObservableProperty] private DateTime? dueDate;
    /// <summary>More than one account involved?</summary>
    [ObservableProperty] private bool isSplit;
    [ObservableProperty] private bool isCancelled;
    /// <summary>What the lines add to against the amount.</summary>
    [ObservableProperty] private string linesTotal = "";

    private string? _enteredOn;
    /// <summary>The recurring cost this one was generated from — remembered so naming it does not need a lookup back.</summary>
    private string? _recurringTitle;

    /// <summary>What it says where a purchase was first drawn — re-saved with the bill so the reference reads through (money.js <c>link</c>).</summary>
    private string? _purchaseTitle;
    /// <summary>The purchase this bill grew from — <c>saveBill</c> writes the bill's name back to that purchase.</summary>
    private Guid? _purchaseUid;

    public BillSheetViewModel(Func<Task> saved) : base(saved) { }

    /// <summary>When the bill was paid; empty while it is not.</summary>
    [ObservableProperty] private string paidText = "";

    public ObservableCollection<MoneyLineViewModel> Lines { get; } = [];

    /// <summary>Names the purchase this bill was drawn from, if any.</summary>
    [ObservableProperty] private string purchaseText = "";

    protected override string Family => "bill";
    protected override DateTime? FilingDay => IssueDate ?? DueDate;

    /// <summary>Whether the payment has been entered.</summary>
    [ObservableProperty] private bool isEntered;

    public void OpenNew(MoneyContext context, string day)
    {
        Reset(context, null, null, context.AccountsOf());
        Lines.Clear();
        // IsSplit is cleared only after Lines is emptied, so its change handler sees no lines and
        // adds no starting rows.
        IsSplit = IsCancelled = false;
        IsOutgoing = false;
        IssueDate = Writes.Day(day);
        // The due date defaults to 30 days after the issue day. A day that does not parse leaves
        // both dates null.
        DueDate = Writes.Day(day) is { } d ? d.AddDays(30) : null;
        PaidText = "";
        IsEntered = false;
        _enteredOn = null;
        _recurringTitle = null;
        Link(null, null);
        Derive();
        IsOpen = true;
    }

    /// <summary>Where an entered bill was first drawn — said back at once (money.js note left in <c>pfEnter</c>).</summary>
    private void Link(string? purchaseTitle, Guid? purchaseUid)
    {
        _purchaseTitle = purchaseTitle;
        _purchaseUid = purchaseUid;
        PurchaseText = string.IsNullOrEmpty(purchaseTitle) ? "" : Loc.T("money.forPurchase", purchaseTitle);
    }

    /// <summary>Picks up where the purchase left off rather than retyping it (money.js <c>openFromPurchase</c>) — company, category,
    /// area, amount, currency, reference and documents come across, and the bill names back to that purchase unless told not to.</summary>
    public void OpenFromPurchase(MoneyContext context, Stored<Purchase> purchase, bool namesBack = true)
    {
        // Existing bills are passed in alongside the purchase; with no bill list loaded, an empty
        // one is used.
        var draft = Bills.DraftFor(purchase.Record, context.Bills?.Select(b => b.Record) ?? []);
        // Routed through OpenNew rather than repeated here, so the draft date, fresh account list and Derive stay in one place.
        OpenNew(context, draft.IssueDate ?? AppServices.Today);
        Company = draft.CompanyTitle ?? "";
        if (draft.Category is { } category) Category = CategoryOf(category);
        Area = draft.AreaTitle ?? "";
        AmountText = Writes.Figure(draft.Amount);
        Currency = draft.Currency ?? context.Home;
        Reference = draft.Reference ?? "";
        ShowDocuments(draft.DocumentPaths);
        // Passing a null uid keeps the purchase title for display while stopping the name-back on
        // save.
        Link(purchase.Record.Title, namesBack ? purchase.Uid : null);
        Settled();
    }

    /// <summary>Opened from a row in the recurring register. One saved becomes an ordinary bill, naming
    /// itself back to its row.</summary>
    public void OpenFromRecurring(MoneyContext context, RecurringCost cost, string day)
    {
        OpenNew(context, day);
        // The due date is moved to the day given, replacing the 30-day default that OpenNew set.
        DueDate = Writes.Day(day);
        // The empty inheritance means every field comes from the recurring cost itself.
        var draft = RecurringCosts.InheritFromRecurring(new RecurringInheritance(null, null, null, null, null, null), cost, split: false);
        Company = draft.CompanyTitle ?? "";
        Area = draft.AreaTitle ?? "";
        Category = CategoryOf(draft.Category);
        AmountText = Writes.Figure(draft.Amount);
        Currency = draft.Currency ?? context.Home;
        Account = AccountOf(draft.Account);
        Reference = cost.Reference ?? "";
        _recurringTitle = cost.Title;
        Settled();
    }

    public void OpenEdit(MoneyContext context, Stored<Bill> stored)
    {
        var b = stored.Record;
        Reset(context, stored.Uid, b, context.AccountsOf());
        ShowDocuments(b.DocumentPaths);
        Lines.Clear();
        TitleText = b.Title;
        Company = b.CompanyTitle ?? "";
        Reference = b.Reference ?? "";
        IsOutgoing = b.Direction == BillDirection.Outgoing;
        IssueDate = Writes.Day(b.IssueDate);
        DueDate = Writes.Day(b.DueDate);
        AmountText = Writes.Figure(b.Amount);
        Currency = b.Currency ?? context.Home;
        Account = AccountOf(b.Account);
        Category = CategoryOf(b.Category);
        Area = b.AreaTitle ?? "";
        IsCancelled = b.StatedStatus == BillStatus.Cancelled;
        _recurringTitle = b.RecurringTitle;
        // Edits pass no purchase uid, so saving an edit never writes to a purchase.
        Link(b.PurchaseTitle, null);
        foreach (var l in b.Lines)
            Lines.Add(new MoneyLineViewModel(Update, Accounts)
            {
                Account = AccountOf(l.Account),
                AmountText = Writes.Figure(l.Amount),
                Note = l.Note,
            });
        // A stored bill with lines opens split. The lines are filled in before IsSplit is set, so
        // the toggle handler finds them and does not add its two starting rows.
        IsSplit = Lines.Count > 0;
        PaidText = b.PaidDate is { } p ? Loc.T("money.paidOn", Formats.Date(p)) : "";
        // An empty stored value counts as not entered, the same as null.
        _enteredOn = string.IsNullOrEmpty(b.PaymentEntered) ? null : b.PaymentEntered;
        IsEntered = _enteredOn is not null;
        Update();
        IsOpen = true;
    }

    protected override void AmountChanged() => Update();
    partial void OnIssueDateChanged(DateTime? value) => Derive();

    /// <summary>Turning the split on without lines gives two to fill in — a split of one answers where a bill is all one account
    /// and asks nothing of one (money.js <c>billSplitToggle</c>).</summary>
    partial void OnIsSplitChanged(bool value)
    {
        // Lines are only seeded when there are none; turning the split off and on again keeps the
        // lines already entered.
        if (value && Lines.Count == 0)
        {
            // The first line starts as a copy of the single-account entry, so the whole amount is
            // already placed; the second line is empty, ready to take part of it.
            Lines.Add(new MoneyLineViewModel(Update, Accounts) { Account = Account, AmountText = AmountText });
            Lines.Add(new MoneyLineViewModel(Update, Accounts));
        }
        Update();
    }

    protected override void Derive() => DerivedTitle = Bills.FinanceNoteStem(
        IssueDate is { } d ? DateOnly.FromDateTime(d) : null, Company, Reference);

    private void Update()
    {
        // Lines without an amount count as zero, so an empty line never blocks the total.
        var sum = Lines.Sum(l => l.Amount ?? 0);
        var amount = PostingSheetViewModel.ParseAmount(AmountText);
        // The comparison is done in rounded cents, so a difference below half a cent reads as
        // balanced. For an amount of 50 and lines of 20 and 25, the text shows 5 left. With no
        // parsable amount, it always shows none left.
        LinesTotal = amount is { } a && Balances.RoundCents(a) != Balances.RoundCents(sum)
            ? Loc.T("posting.rest", Formats.Money(a - sum)) : Loc.T("posting.restNone");
    }

    [RelayCommand] private void AddLine() { Lines.Add(new MoneyLineViewModel(Update, Accounts)); Update(); }
    [RelayCommand] private void RemoveLine(MoneyLineViewModel? line) { if (line is not null) Lines.Remove(line); Update(); }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var amount = PostingSheetViewModel.ParseAmount(AmountText);
        // Only complete lines are kept, so half-filled rows are dropped rather than reported. Each
        // amount is rounded to cents before the sum check below, so lines of 10.004 and 9.996 are
        // saved as 10.00 and 10.00.
        var lines = IsSplit
            ? Lines.Where(l => l.Complete).Select(l => new BillLine(l.Account!.Account.Number, Balances.RoundCents(l.Amount!.Value),
                l.Note.Trim())).ToList()
            : new List<BillLine>();
        var problems = new List<string>();
        if (Title.Length == 0) problems.Add(Loc.T("money.needsName"));
        // A blank amount is allowed and saved as null; only text that fails to parse is a problem.
        if (AmountText.Trim().Length > 0 && amount is null) problems.Add(Loc.T("problem.NoAmount"));
        // Both sides are compared in cents. For an amount of 100 and lines of 60 and 30, the
        // message shows a remainder of 10. A blank amount skips the check.
        if (IsSplit && amount is { } a && Balances.RoundCents(a) != Bills.LineTotal(lines))
            problems.Add(Loc.T("posting.doesNotSum", Formats.Money(a - Bills.LineTotal(lines))));
        if (problems.Count > 0) { Message = string.Join(" ", problems); return; }

        var payload = new Dictionary<string, System.Text.Json.JsonElement>
        {
            ["title"] = Writes.Json(Title),
            ["companyTitle"] = Writes.Json(Writes.Blank(Company)),
            ["areaTitle"] = Writes.Json(Writes.Blank(Area)),
            ["category"] = Writes.Json(Category?.Id),
            ["amount"] = Writes.Json(amount is { } amt ? Balances.RoundCents(amt) : (decimal?)null),
            ["currency"] = Writes.Json(Writes.Upper(Currency)),
            ["issueDate"] = Writes.Json(Writes.Iso(IssueDate)),
            ["dueDate"] = Writes.Json(Writes.Iso(DueDate)),
            ["reference"] = Writes.Json(Writes.Blank(Reference)),
            ["direction"] = Writes.Json(ExpenseVocabulary.Id(IsOutgoing ? BillDirection.Outgoing : BillDirection.Incoming)),
            ["recurringTitle"] = Writes.Json(_recurringTitle),
            ["account"] = Writes.Json(IsSplit ? null : Account?.Account.Number),
            ["lines"] = Writes.Json(lines.Select(l => new { account = l.Account, amount = l.Amount, note = l.Note })),
            ["statedStatus"] = Writes.Json(IsCancelled ? ExpenseVocabulary.Id(BillStatus.Cancelled) : null),
            ["documentPaths"] = DocumentPaths(),
            ["paymentEntered"] = Writes.Json(IsEntered ? _enteredOn ?? AppServices.Today : null),
        };
        // On edits these keys are left out of the payload entirely, so whatever paid date,
        // paid-from account and purchase title the stored bill carries are kept.
        if (IsNew)
        {
            // Drawn the first time only — so nothing drawn up later is ever telling someone paid.
            payload["paidDate"] = Writes.Json((string?)null);
            payload["paidFrom"] = Writes.Json((int?)null);
            // Said back once only — never keyed by hand.
            payload["purchaseTitle"] = Writes.Json(_purchaseTitle);
        }
        if (!await WriteAsync("bill", payload)) return;
        // Runs only after the bill itself was written, and only for a new bill: an edit never
        // names the purchase again. When no purchase was linked, or the link was opened with
        // namesBack off, _purchaseUid is null and nothing is written back.
        if (IsNew && _purchaseUid is { } purchase) await NameOnPurchaseAsync(purchase);
        await DoneAsync();
    }

    /// <summary>The purchase records what it became rather than the two answering each other — quiet when the purchase already
    /// names a bill (money.js <c>saveBill</c>).</summary>
    private async Task NameOnPurchaseAsync(Guid purchase)
    {
        await using var db = AppServices.OpenDb();
        var writer = AppServices.WriterFor(db);
        // With no writer available the name-back is dropped quietly, although the bill itself has
        // already been saved.
        if (writer is null) return;
        var stored = (await Stores.PurchasesAsync(db)).FirstOrDefault(p => p.Uid == purchase);
        // A purchase that already names a bill keeps that name; a missing purchase is passed over
        // without a message.
        if (stored is null || !string.IsNullOrEmpty(stored.Record.BillTitle)) return;
        await writer.EditAsync("purchase", purchase, new Dictionary<string, System.Text.Json.JsonElement>
        {
            ["billTitle"] = Writes.Json(Title),
        });
    }

    [RelayCommand] private Task DeleteAsync() => DeleteAsync("bill");
}
