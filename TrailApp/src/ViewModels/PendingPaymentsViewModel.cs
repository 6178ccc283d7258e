using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Engine.Money;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>One row of the pending-payments panel - the match, and whether it's ticked to be marked.</summary>
public partial class PendingRowViewModel : ObservableObject
{
    /// <summary>A payment as the panel lists it, beside the Bill it matched, if any.</summary>
    public PendingRowViewModel(PendingMatch match, Guid? billUid)
    {
        Match = match;
        BillUid = billUid;
        var payment = match.Payment;
        Date = Formats.Date(payment.Date);
        Text = payment.Text;
        Kind = payment.Kind;
        Amount = Formats.Money(payment.Amount, payment.Currency);
        Status = Loc.T($"pending.{match.Kind}");
        Detail = match.Bill is { } bill ? bill.CompanyTitle ?? bill.Title : "";
        // Only a payment that found its one open Bill is marked: the rest are shown, not written.
        CanMark = billUid is not null && match.Kind is PendingMatchKind.Paid or PendingMatchKind.OutsideExpected;
        isMarked = CanMark;
    }

    /// <summary>Whether marking this row pays a Bill.</summary>
    public bool CanMark { get; }

    public PendingMatch Match { get; }

    /// <summary>The Uid of the matched Bill. It's null where the payment matched no Bill.</summary>
    public Guid? BillUid { get; }
    public string Date { get; }
    public string Text { get; }
    public string Kind { get; }
    public string Amount { get; }
    public string Status { get; }
    public string Detail { get; }

    [ObservableProperty] private bool isMarked;

    public bool IsSkipped => !CanMark;
}

/// <summary>The "Payments arrived" panel - a payment platform's export, matched against the open Bills, and the matched Bills
/// marked paid through the ordinary write path.</summary>
public partial class PendingPaymentsViewModel : ViewModelBase
{
    private readonly Func<Task> saved;
    private string _home = "CHF";
    private string file = "";
    private string summary = "";
    private string warning = "";
    private string message = "";
    private bool isOpen;
    private bool canMark;

    /// <param name="saved">Reloads the Bills list - called after a mark, so the Bill comes off it.</param>
    public PendingPaymentsViewModel(Func<Task> saved)
    {
        this.saved = saved;
        Rows = [];
    }

    public ObservableCollection<PendingRowViewModel> Rows { get; }

    public bool IsOpen { get => isOpen; set => SetProperty(ref isOpen, value); }
    public string File { get => file; set => SetProperty(ref file, value); }
    public string Summary { get => summary; set => SetProperty(ref summary, value); }
    public string Warning { get => warning; set => SetProperty(ref warning, value); }
    public string Message { get => message; set => SetProperty(ref message, value); }
    public bool CanMark { get => canMark; set => SetProperty(ref canMark, value); }

    /// <summary>Open it fresh. The caller passes the home currency, which the matching needs.</summary>
    public void Open(string home)
    {
        // The home currency is kept for every later preview until the panel is opened again.
        _home = home;
        Summary = Warning = Message = "";
        File = "";
        Rows.Clear();
        CanMark = false;
        IsOpen = true;
    }

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private async Task ChooseFileAsync()
    {
        var picker = AppServices.Picker;
        if (picker is null) return;
        var picked = await picker.PickFileAsync(Loc.T("pending.pickTitle"), "*.csv");
        if (picked is null) return;
        File = picked;
        await PreviewAsync();
    }

    [RelayCommand]
    public async Task PreviewAsync()
    {
        // Everything from the last preview is cleared first, so an empty path or a read failure
        // leaves no stale rows, counts or mark button.
        Summary = Warning = Message = "";
        Rows.Clear();
        CanMark = false;
        if (File.Trim().Length == 0) return;

        string text;
        // Only file-access and path errors are caught and shown; anything else from the read or
        // decode passes on to the caller.
        try { text = StatementImportViewModel.Decode(await System.IO.File.ReadAllBytesAsync(File.Trim())); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Message = Loc.T("statement.failed", ex.Message);
            Problems.Log(ex);
            return;
        }

        // The Bills' Uids are not on the engine's records, so each is joined back to its record by identity.
        var read = PendingPayments.Read(text);
        TrailDb db = AppServices.OpenDb();
        IReadOnlyList<Stored<Bill>> bills;
        try { bills = await Stores.BillsAsync(db); }
        finally { if (db is not null) await db.DisposeAsync(); }
        // Bills are keyed by reference, so each record the matcher hands back finds its own Uid
        // even when two Bills hold equal values.
        var byRecord = new Dictionary<Bill, Guid>(ReferenceEqualityComparer.Instance);
        foreach (var b in bills) byRecord[b.Record] = b.Uid;

        // Today is parsed as an exact ISO date, so the matcher and the mark write the same day.
        var today = DateOnly.ParseExact(AppServices.Today, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var matches = PendingPayments.Match(read.Payments, bills.Select(b => b.Record), today, _home);

        foreach (var m in matches)
            Rows.Add(new PendingRowViewModel(m, m.Bill is null ? null : byRecord[m.Bill]));

        Summary = Loc.T("pending.summary", matches.Count,
            matches.Count(m => m.Kind == PendingMatchKind.Paid),
            matches.Count(m => m.Kind == PendingMatchKind.OutsideExpected),
            matches.Count(m => m.Kind == PendingMatchKind.Ambiguous),
            matches.Count(m => m.Kind == PendingMatchKind.AlreadyRecorded));

        var notes = new List<string>();
        if (!read.LooksRight) notes.Add(Loc.T("pending.notThisExport"));
        if (read.Problems.Count > 0)
            notes.Add(Loc.T("statement.problems", read.Problems.Count, string.Join(", ", read.Problems.Take(5).Select(p => p.Line))));
        if (read.Payments.Count == 0) notes.Add(Loc.T("statement.noRows"));
        Warning = string.Join(" ", notes);

        // Marking is offered only if at least one row can be marked.
        CanMark = Rows.Any(r => r.CanMark);
    }

    /// <summary>Mark each ticked Bill paid today - through the ordinary write path - then close and reload the Bills.</summary>
    [RelayCommand]
    private async Task MarkAsync()
    {
        // Distinct keeps a Bill matched by more than one payment from being written twice. The
        // null-forgiving Value relies on a row only being markable when it has a Bill.
        var ticked = Rows.Where(r => r.CanMark && r.IsMarked).Select(r => r.BillUid!.Value).Distinct().ToList();
        if (ticked.Count == 0) { Message = Loc.T("pending.noneTicked"); return; }

        TrailDb db = AppServices.OpenDb();
        try
        {
            var writer = AppServices.WriterFor(db);
            // With no writer the method returns before closing or reloading, and nothing is
            // marked.
            if (writer is null) return;
            foreach (var bill in ticked)
                await writer.EditAsync("bill", bill, new Dictionary<string, System.Text.Json.JsonElement>
                {
                    ["paymentEntered"] = Writes.Json(AppServices.Today),
                });
        }
        finally { if (db is not null) await db.DisposeAsync(); }

        // The panel closes and the Bills reload only after the database is disposed, so the reload
        // reads the committed marks.
        IsOpen = false;
        await saved();
    }
}
