/*
 * Records a bill's payment from a sheet and previews the result. Open takes the ledger's postings
 * and accounts, fills the two account pickers, picks a starting date, and then rebuilds the
 * preview. Changing the date or either account rebuilds the preview again. Changing the paying
 * account may first move the date to a matching existing posting. Saving adds new postings only
 * when none already cover the bill, then edits the bill's paid fields. Unpaying clears those
 * fields. After either write, the sheet closes and the `_saved` callback runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Engine.Money;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// Sheet for marking a bill as paid, or for seeing whether one already is.
/// </summary>
/// <remarks>
/// The date and the two accounts are the whole of what the user decides.
/// Saving writes <c>paidDate</c>, <c>paidFrom</c>, and <c>account</c> when it
/// changed, and adds the payment postings unless postings already cover the
/// same accounts and day.
///
/// <para>Postings that nearly match are shown as warnings in the preview.</para>
/// </remarks>
public partial class MarkPaidViewModel : EditSheet
{
    /// <summary>
    /// Awaited only after a write succeeds, and after `IsOpen` has been set to false.
    /// </summary>
    private readonly Func<Task> _saved;
    private Stored<Bill>? _bill;
    /// <summary>
    /// These are the ledger's postings taken when the sheet opens. The preview, the date adoption
    /// and the save-time coverage check all match against this list, not against the database.
    /// </summary>
    private IReadOnlyList<Posting> _posted = Array.Empty<Posting>();
    private IReadOnlyList<Account> _accounts = Array.Empty<Account>();

    public MarkPaidViewModel(Func<Task> saved)
    {
        _saved = saved;
    }

    /// <summary>
    /// `Booked` lists every account from `AccountsOf()`. `Holding` lists only asset and liability
    /// accounts, which are the choices for the paying account.
    /// </summary>
    public ObservableCollection<AccountChoice> Booked { get; } = new();
    public ObservableCollection<AccountChoice> Holding { get; } = new();

    [NotAnEdit]
    public ObservableCollection<string> Preview { get; } = new();

    [ObservableProperty] private string _heading = "";
    [ObservableProperty] private string _amount = "";
    [ObservableProperty] private DateTime? _paidDate;
    [ObservableProperty] private AccountChoice? _account;
    [ObservableProperty] private AccountChoice? _paidFrom;

    /// <summary>
    /// Whether the bill carries one account for everything, in which case the
    /// sheet has a line to change rather than a decision to make.
    /// </summary>
    [ObservableProperty] private bool _hasOneAccount;
    [ObservableProperty] private bool _isOutgoing;
    [ObservableProperty] private bool _isWarning;
    [ObservableProperty] private bool _canUnpay;
    [ObservableProperty] private string _message = "";

    public void Open(MoneyContext context, Stored<Bill> stored)
    {
        _bill = stored;
        var bill = stored.Record;
        _posted = context.Ledger.Postings;
        _accounts = context.Ledger.Accounts;

        Heading = bill.CompanyTitle ?? bill.Title;
        Amount = Formats.Money(bill.Amount, bill.Currency);
        IsOutgoing = bill.Direction == BillDirection.Outgoing;
        // A bill with no lines counts as a one-account bill. Only in that case does the `Account`
        // picker feed into `Bill` and into the saved fields.
        HasOneAccount = bill.Lines.Count == 0;

        Booked.Clear();
        foreach (var a in context.AccountsOf()) Booked.Add(a);
        Holding.Clear();
        foreach (var a in context.AccountsOf(AccountKind.Asset, AccountKind.Liability)) Holding.Add(a);

        Account = Booked.FirstOrDefault(a => a.Account.Number == bill.Account);
        PaidFrom = Holding.FirstOrDefault(a => a.Account.Number == bill.PaidFrom);
        // The date falls back from paid to due to issue date, and then to today. For example, an
        // unpaid bill with a due date starts on that due date.
        PaidDate = Writes.Day(bill.PaidDate ?? bill.DueDate ?? bill.IssueDate ?? AppServices.Today);
        CanUnpay = bill.PaidDate != null;
        Message = "";
        // This runs after all the pickers and the date are set, so the preview that follows is
        // built from the final values.
        AdoptPostedDate();
        Update();
        IsOpen = true;
    }

    /// <summary>
    /// This is a copy of the stored bill with the account taken from the picker, for one-account
    /// bills only. Bills with lines keep the stored account, and their lines decide where the money
    /// goes.
    /// </summary>
    private Bill Bill => _bill!.Record with
    {
        Account = HasOneAccount ? Account?.Account.Number : _bill.Record.Account,
    };

    /// <summary>
    /// There is one leg for each posting line of the current `Bill`, made of that line's account
    /// and amount. These legs are what the matching compares against existing postings.
    /// </summary>
    private IReadOnlyList<PaymentLeg> Legs =>
        [.. Bills.PostingLines(Bill)
            .Select(l => new PaymentLeg(l.Account, l.Amount))];

    /// <summary>
    /// For a bill not yet paid, takes the date of the first posting that already
    /// covers it from the chosen account, so the sheet shows the day the money
    /// actually moved rather than the due or issue date.
    /// </summary>
    private void AdoptPostedDate()
    {
        // A bill that is already paid keeps its recorded date. Without a paying account there is
        // nothing to match against.
        if (_bill?.Record.PaidDate != null || PaidFrom == null) return;
        var day = Writes.Iso(PaidDate);
        if (day == null) return;

        var posting = BillMatching.PostingsCovering(_posted, Legs, PaidFrom.Account.Number,
            _bill.Record.IssueDate, day, 5).FirstOrDefault();
        // Setting `PaidDate` here triggers `OnPaidDateChanged`, which rebuilds the preview.
        if (posting != null) PaidDate = Writes.Day(posting.Date);
    }

    /// <summary>The postings this would write, or null while that cannot be worked out.</summary>
    private IReadOnlyList<Posting>? Postings()
    {
        // This returns null when there is no bill, no paying account, no date, no amount or no
        // posting lines. `Update` shows that case as needing accounts.
        if (_bill == null || PaidFrom == null || Writes.Iso(PaidDate) is not string day) return null;
        var bill = Bill;
        if (bill.Amount == null) return null;
        var lines = Bills.PostingLines(bill);
        if (lines.Count == 0) return null;

        var from = PaidFrom.Account.Number;
        var title = bill.CompanyTitle ?? bill.Title;
        // For an outgoing bill, the paying account goes on the debit side and the line's account
        // on the credit side. An incoming bill swaps the two. With two lines where one has a note,
        // that posting's text is the note and the other's is the title, and both set `SplitOf` to
        // the title.
        return lines.Select(line => new Posting
        {
            Date = day,
            Debit = IsOutgoing ? from : line.Account,
            Credit = IsOutgoing ? line.Account : from,
            Amount = line.Amount,
            Currency = bill.Currency,
            Text = lines.Count > 1 && line.Note.Length > 0 ? line.Note : title,
            Reference = bill.Title,
            SplitOf = lines.Count > 1 ? title : null,
        }).ToList();
    }

    private IReadOnlyList<Posting> Covered()
    {
        // This uses the same query as `AdoptPostedDate`. It returns empty when the paying account
        // or the date is missing.
        if (PaidFrom == null || Writes.Iso(PaidDate) is not string day) return Array.Empty<Posting>();
        return BillMatching.PostingsCovering(_posted, Legs, PaidFrom.Account.Number,
            _bill!.Record.IssueDate, day, 5);
    }

    /// <summary>
    /// The preview is built in one of three ways. If accounts are missing, it shows only a hint. If
    /// postings already cover the bill, it lists them and stops. Otherwise it shows any near misses
    /// as warnings, followed by the postings that saving would write.
    /// </summary>
    private void Update()
    {
        Preview.Clear();
        IsWarning = false;
        if (_bill == null) return;

        var posting = Postings();
        if (posting == null) { Preview.Add(Loc.T("paid.needsAccounts")); return; }

        var covered = Covered();
        if (covered.Count > 0)
        {
            Preview.Add(Loc.T("paid.alreadyPosted"));
            foreach (var p in covered) Preview.Add(Line(p));
            return;
        }

        var near = PaidFrom == null || Writes.Iso(PaidDate) is not string day ? Array.Empty<NearMiss>()
            : BillMatching.PaymentsNearMiss(_posted, Legs, PaidFrom.Account.Number,
                _bill.Record.IssueDate, day, 5);
        foreach (var n in near)
        {
            IsWarning = true;
            // A near miss on the account names the posting's date, its other side and the first
            // leg's account. Any other reason names only the date.
            Preview.Add(n.Reason == NearMissReason.Account
                ? Loc.T("paid.nearMissAccount", Formats.Date(n.Posting.Date), Other(n.Posting), Name(Legs[0].Account))
                : Loc.T("paid.nearMissDate", Formats.Date(n.Posting.Date)));
            Preview.Add(Line(n.Posting));
        }

        Preview.Add(Loc.T("paid.wouldWrite"));
        foreach (var p in posting) Preview.Add(Line(p));
    }

    private string Line(Posting p) =>
        $"{Formats.Date(p.Date)}  {Name(p.Debit)} / {Name(p.Credit)}  " +
        $"{Formats.Money(p.Amount, p.Currency)}";

    /// <summary>
    /// A null account number shows the unassigned text. A known number shows the number and its
    /// title. An unknown number shows the bare number in the app's culture.
    /// </summary>
    private string Name(int? number) => number == null ? Loc.T("paid.unassigned")
        : _accounts.FirstOrDefault(a => a.Number == number) is { } a ? $"{a.Number} {Titles.Of(a)}"
        : number.Value.ToString(Loc.Culture);

    /// <summary>
    /// This returns the side of the posting that is not the paying account. When the debit is the
    /// paying account, the credit is returned, and otherwise the debit.
    /// </summary>
    private string Other(Posting p) =>
        Name(p.Debit == PaidFrom?.Account.Number ? p.Credit : p.Debit);

    [RelayCommand]
    private void Cancel() => Unsaved.Leave();

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (_bill == null || Writes.Iso(PaidDate) is not string day)
        { Message = Loc.T("problem.NoDate"); return; }

        await using var db = AppServices.OpenDb();
        if (AppServices.WriterFor(db) is { } writer)
        {
            // Coverage is checked again at save time, so a covered bill gets no duplicate
            // postings. All postings from one save share a single version-7 GUID as their batch.
            if (Covered().Count == 0 && Postings() is { } posted)
            {
                var batch = Guid.CreateVersion7();
                foreach (var posting in posted)
                    await writer.AddAsync("posting", Writes.PostingFields(posting, batch));
            }

            var fields = new Dictionary<string, System.Text.Json.JsonElement>
            {
                ["paidDate"] = Writes.Json(day),
                ["paidFrom"] = Writes.Json(PaidFrom?.Account.Number),
            };
            // The account is written only for one-account bills whose choice differs from the
            // stored one. The value written can be null if the picker is empty.
            if (HasOneAccount && Account?.Account.Number != _bill.Record.Account)
                fields["account"] = Writes.Json(Account?.Account.Number);
            await writer.EditAsync("bill", _bill.Uid, fields);
        }
        else
        {
            // Without a writer nothing is saved, and the sheet stays open showing the message.
            Message = Loc.T("problem.ApiOnly");
            return;
        }

        IsOpen = false;
        await _saved();
    }

    /// <summary>
    /// Clears the bill's payment date and payment account.  No posting is
    /// deleted from here.
    /// </summary>
    [RelayCommand]
    private async Task UnpayAsync()
    {
        if (_bill == null) return;

        await using var db = AppServices.OpenDb();
        if (AppServices.WriterFor(db) is { } writer)
        {
            await writer.EditAsync("bill", _bill.Uid, new Dictionary<string, System.Text.Json.JsonElement>
            {
                ["paidDate"] = Writes.Json<string?>(null),
                ["paidFrom"] = Writes.Json<int?>(null),
            });
        }
        else
        {
            // Without a writer this returns silently, leaving the sheet open and the bill
            // unchanged.
            return;
        }

        IsOpen = false;
        await _saved();
    }

    /// <summary>
    /// Every change to the date or to the booked account rebuilds the preview.
    /// </summary>
    partial void OnPaidDateChanged(DateTime? value) => Update();
    partial void OnAccountChanged(AccountChoice? value) => Update();

    partial void OnPaidFromChanged(AccountChoice? value)
    {
        // The date is adopted first, so the rebuilt preview matches against the new date.
        AdoptPostedDate();
        Update();
    }
}
