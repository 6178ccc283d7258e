/*
 * Edits one trip booking in a sheet. Open fills the pick lists and fields from an existing
 * booking, from a cost estimate, or with blanks, and snapshots the fields. If a payment posting is
 * linked, Open then labels it in the background. The user can list the ledger's payments, filter
 * them, take one to prefill fields and set the posting, or unlink it. Adding a document is enabled
 * only while none is attached. Save checks the title and amount, then either writes the changes
 * against the snapshot for an existing uid or adds a new booking; Delete removes it, and both
 * close the sheet and call the saved callback.
 */
namespace TrailApp.ViewModels;

using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Engine.Travel;
using Trail.Engine.Travel.Costs;
using Trail.Sync;
using TrailApp.Localization;

/// <summary>
/// The booking sheet: one booking of a trip, with its document and, optionally, the payment it is linked to.
/// </summary>
public partial class BookingSheetViewModel : TravelSheet, IDocumentHolder
{
    /// <summary>
    /// The booking's id, looked up through its path; null for a new booking. Save uses it to choose
    /// between updating and adding, and Delete does nothing without it.
    /// </summary>
    private Guid? _uid;
    /// <summary>
    /// Field snapshot taken at the end of Open, null for new bookings; Save hands it to
    /// Writes.SaveAsync as the baseline to compare against.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement>? _before;
    /// <summary>
    /// Path of the booking being edited, null when new; used to pick the folder that attachments
    /// are copied into.
    /// </summary>
    private string? _path;
    private Trip _trip = new() { Title = "" };
    /// <summary>
    /// Title at opening; Save compares the trimmed new title against it to decide whether a rename
    /// is needed.
    /// </summary>
    private string _title = "";
    /// <summary>
    /// Uid of the linked ledger posting. Open, TakePaymentAsync and Unlink set it, and Fields
    /// writes it as "posting".
    /// </summary>
    private Guid? _posting;

    [ObservableProperty] private string titleText = "";
    [ObservableProperty] private TravelChoice? category;
    [ObservableProperty] private TravelChoice? status;
    [ObservableProperty] private string supplier = "";
    [ObservableProperty] private string placeTitle = "";
    [ObservableProperty] private DateTime? date;
    [ObservableProperty] private string amountText = "";
    [ObservableProperty] private string currency = "";
    [ObservableProperty] private string reference = "";
    [ObservableProperty] private TravelChoice? payer;
    /// <summary>
    /// Names the estimate this booking replaces; empty unless the sheet was opened from an
    /// estimate.
    /// </summary>
    [ObservableProperty][property: NotAnEdit] private string replaces = "";

    public ObservableCollection<TravelChoice> Categories { get; } = [];
    public ObservableCollection<TravelChoice> Statuses { get; } = [];
    public ObservableCollection<TravelChoice> Payers { get; } = [];
    public ObservableCollection<string> Suppliers { get; } = [];
    public ObservableCollection<string> PlaceTitles { get; } = [];
    public ObservableCollection<string> Currencies { get; } = [];
    public ObservableCollection<Tick> For { get; } = [];

    /// <summary>The attached pieces: bookings and travel documents.</summary>
    public ObservableCollection<DocumentItem> Documents { get; } = [];

    /// <summary>The book's payments not booked against a booking yet.</summary>
    [NotAnEdit]
    public ObservableCollection<PaymentRow> Payments { get; } = [];
    /// <summary>
    /// Unfiltered rows from the last ChoosePaymentAsync; Filter derives the visible Payments from
    /// this list on every change of the filter text.
    /// </summary>
    private List<PaymentRow> _payments = [];
    [ObservableProperty][property: NotAnEdit] private bool isChoosingPayment;
    [ObservableProperty][property: NotAnEdit] private string paymentFilter = "";
    [ObservableProperty][property: NotAnEdit] private bool hasNoPayments;

    /// <summary>
    /// Both are set only through ShowLink, so the label and the flag stay in step with the posting.
    /// </summary>
    [ObservableProperty] private string linkedPayment = "";
    [ObservableProperty] private bool isLinked;

    /// <summary>The linked payment's posting. Null while the booking has no payment yet.</summary>
    public Guid? Posting => _posting;

    public BookingSheetViewModel(Func<Task> saved) : base(saved) { }

    /// <summary>
    /// Task of the link lookup started by Open; stays completed when the booking has no posting.
    /// </summary>
    public Task Describing { get; private set; } = Task.CompletedTask;

    /// <summary>The first attachment's path, or empty.</summary>
    public string DocumentPath => Documents.FirstOrDefault()?.Path ?? "";

    /// <summary>
    /// Opens the sheet on a booking of the trip, or on a new one: blank, or drawn from the cost
    /// estimate it books. The link to its payment is looked up once the sheet is open.
    /// </summary>
    public void Open(TravelContext context, Trip trip, TravelBooking? booking = null, ItemEstimate? catalog = null)
    {
        Context = context;
        _trip = trip;
        _path = booking?.Path;
        _uid = booking is null ? null : context.Travel.Ids.GetValueOrDefault(booking.Path);
        _title = booking?.Title ?? "";
        _posting = booking?.Posting;
        IsNew = booking is null;
        Heading = booking?.Title ?? trip.Title;
        Message = "";
        IsChoosingPayment = false;
        PaymentFilter = "";

        // Each choice pairs the enum's stored word with its display text; every enum value gets a
        // choice, so the lookups by word below always find one.
        Fill(Categories, Enum.GetValues<BookingCategory>().Select(c => new TravelChoice(TravelVocabulary.Word(c), TravelWords.Category(c))));
        Fill(Statuses, Enum.GetValues<BookingStatus>().Select(s => new TravelChoice(TravelVocabulary.Word(s), TravelWords.BookingState(s))));
        // The first payer carries no value: nobody named.
        Fill(Payers, new[] { new TravelChoice(null, Loc.T("trips.none")) }.Concat(trip.PersonTitles.Select(p => new TravelChoice(p, p))));
        Fill(Suppliers, context.Companies);
        // Cities and places are merged into one list, duplicate titles dropped, sorted by the
        // current culture.
        Fill(PlaceTitles, context.Board.Cities.Select(c => c.Title).Concat(context.Board.Places.Select(p => p.Title))
            .Distinct().Order(StringComparer.CurrentCulture));
        Fill(Currencies, context.Currencies);

        // Falls back from the booking to the estimate to Other; estimates carry no status, so a
        // new booking starts as Booked.
        var category = booking?.Category ?? catalog?.Category ?? BookingCategory.Other;
        var status = booking?.Status ?? BookingStatus.Booked;
        Category = Categories.First(c => c.Value == TravelVocabulary.Word(category));
        Status = Statuses.First(s => s.Value == TravelVocabulary.Word(status));
        TitleText = booking?.Title ?? catalog?.Label.Text(TravelWords.EstimateWords) ?? "";
        Supplier = booking?.SupplierTitle ?? "";
        PlaceTitle = booking?.PlaceTitle ?? "";
        Date = Writes.Day(booking?.Date);
        AmountText = AmountText(booking?.Amount ?? catalog?.Amount);
        Currency = booking?.Currency ?? catalog?.Currency ?? trip.Currency ?? "";
        Reference = booking?.Reference ?? catalog?.Reference ?? "";
        // Matches the booking's payer among the trip's named people; with no booking, no payer, or
        // an unknown name, the first, unnamed entry is used.
        Payer = Payers.FirstOrDefault(p => p.Value is not null && p.Value == booking?.PayerTitle) ?? Payers[0];
        // A line with nobody named is shared by everyone, so every traveller starts ticked.
        var named = booking?.ForTitles ?? catalog?.Persons ?? [];
        // Example: people A, B, C with named [B] ticks only B; with named empty, all three are
        // ticked.
        Fill(For, trip.PersonTitles.Select(p => new Tick(p, named.Count == 0 || named.Contains(p))));
        Replaces = catalog is null ? "" : Loc.T("trips.replacesEstimate", catalog.Label.Text(TravelWords.EstimateWords));
        Documents.Clear();
        if (booking?.DocumentPath is { Length: > 0 } document) Documents.Add(DocumentItem.Of(document));
        AddDocumentCommand.NotifyCanExecuteChanged();
        // With a posting this first shows the "payment gone" text, which DescribeLinkAsync
        // replaces once it finds the payment.
        ShowLink(null);

        // Taken after every field is filled, so Save sends only what changed since opening.
        _before = IsNew ? null : Fields();
        IsOpen = true;
        // Runs without being awaited, so Open returns with the sheet already open.
        if (_posting is not null) Describing = DescribeLinkAsync();
    }

    /// <summary>Shows the payment the booking is linked to; a link whose payment is gone says so.</summary>
    private void ShowLink(TripPayment? payment)
    {
        IsLinked = _posting is not null;
        LinkedPayment = payment is not null ? Row(payment) is var row ? $"{row.Title} · {row.Detail} · {row.Amount}" : ""
            : _posting is not null ? Loc.T("costs.paymentGone") : "";
    }

    /// <summary>The payment this booking is linked to, if any, and whether it still exists.</summary>
    private async Task DescribeLinkAsync()
    {
        // Captures the posting being described so that a link changed meanwhile can be detected
        // afterwards.
        var wanted = _posting;
        TripPayment? found = null;
        await Task.Run(async () =>
        {
            using var db = Services.AppServices.OpenDb();
            var book = await Stores.LedgerAsync(db);
            // Accounts keyed by number; when numbers repeat, the first account wins.
            var byNumber = book.Accounts.GroupBy(a => a.Number).ToDictionary(g => g.Key, g => g.First());
            var posting = book.Postings.FirstOrDefault(p => p.Uid == wanted);
            // A payment counts as found only if the posting exists and an account it was paid from
            // can be resolved; otherwise the label reports it gone.
            if (posting is not null && BookingPayments.PaidFrom(posting, byNumber) is { } paidFrom)
                found = new TripPayment(posting, paidFrom);
        });
        if (_posting != wanted) return; // the label moved on while we looked
        ShowLink(found);
        Settled();
    }

    private static PaymentRow Row(TripPayment payment)
    {
        var posting = payment.Posting;
        // With a counter amount in a named currency, both appear as absolute values: the counter
        // amount first, then the posting's own amount in brackets. A posting without a currency
        // takes that of the account it was paid from.
        var amount = posting.CounterAmount is { } counter && !string.IsNullOrWhiteSpace(posting.CounterCurrency)
            ? Formats.Money(Math.Abs(counter), posting.CounterCurrency)
              + " (" + Formats.Money(Math.Abs(posting.Amount), posting.Currency ?? payment.PaidFrom.Currency) + ")"
            : Formats.Money(Math.Abs(posting.Amount), posting.Currency ?? payment.PaidFrom.Currency);
        var detail = Formats.Date(posting.Date) + " · " + new AccountChoice(payment.PaidFrom).Label;
        // Blank posting text is shown as a placeholder, so every row has a title to match and
        // display.
        return new PaymentRow(payment, posting.Text.Trim().Length > 0 ? posting.Text.Trim() : Loc.T("costs.paymentNoText"), detail, amount);
    }

    // Linking to a payment.

    [RelayCommand]
    private async Task ChoosePaymentAsync()
    {
        // Captured on the calling thread before the background work, which then reads only these
        // locals. The current posting is passed as keep.
        var trip = _trip;
        var bookings = Context.Board.Bookings;
        var keep = _posting;
        IReadOnlyList<TripPayment> found = [];
        await Task.Run(async () =>
        {
            using var db = Services.AppServices.OpenDb();
            var book = await Stores.LedgerAsync(db);
            found = BookingPayments.For(trip, book.Accounts, book.Postings, bookings, keep);
        });
        _payments = found.Select(Row).ToList();
        Filter();
        IsChoosingPayment = true;
    }

    [RelayCommand]
    private void ClosePayments() => IsChoosingPayment = false;

    partial void OnPaymentFilterChanged(string value) => Filter();

    private void Filter()
    {
        // Every space-separated word must occur, ignoring case, in the row's title, detail or
        // amount. Example: "taxi 12" keeps a row titled "Taxi" whose amount contains 12. An empty
        // filter keeps every row.
        var words = PaymentFilter.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        Fill(Payments, _payments.Where(r => words.All(w =>
            r.Title.Contains(w, StringComparison.CurrentCultureIgnoreCase)
            || r.Detail.Contains(w, StringComparison.CurrentCultureIgnoreCase)
            || r.Amount.Contains(w, StringComparison.CurrentCultureIgnoreCase))));
        HasNoPayments = Payments.Count == 0;
    }

    [RelayCommand]
    private async Task TakePaymentAsync(PaymentRow? row)
    {
        if (row is null) return;
        var receipts = new List<string>();
        // Receipts are looked up only when the posting belongs to an entry; otherwise the draft
        // gets an empty list.
        if (row.Payment.Posting.Entry is { } entry)
            await Task.Run(async () =>
            {
                using var db = Services.AppServices.OpenDb();
                if ((await Receipts.AllAsync(db)).TryGetValue(entry, out var found)) receipts.AddRange(found);
            });
        var draft = BookingPayments.DraftFor(row.Payment, _trip, Context.Companies, receipts);
        // Date, amount, currency and status are always overwritten from the payment. Title,
        // supplier, reference, payer and document are filled only where the user left them empty.
        Date = Writes.Day(draft.Date);
        // Invariant culture with at most two decimals: 12.5 gives "12.5", 40 gives "40".
        AmountText = draft.Amount?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
        Currency = draft.Currency ?? Currency;
        Status = Statuses.First(s => s.Value == TravelVocabulary.Word(draft.Status));
        if (TitleText.Trim().Length == 0) TitleText = draft.Title;
        if (Supplier.Trim().Length == 0 && draft.SupplierTitle is { } supplier) Supplier = supplier;
        if (Reference.Trim().Length == 0 && draft.Reference is { } reference) Reference = reference;
        if (Payer?.Value is null && Payers.FirstOrDefault(p => p.Value is not null && p.Value == draft.PayerTitle) is { } payer) Payer = payer;
        if (Documents.Count == 0 && draft.DocumentPath is { } document)
        {
            Documents.Add(DocumentItem.Of(document));
            AddDocumentCommand.NotifyCanExecuteChanged();
        }
        // The link itself comes from the draft, not from the row.
        _posting = draft.Posting;
        ShowLink(row.Payment);
        IsChoosingPayment = false;
    }

    [RelayCommand]
    private void Unlink()
    {
        _posting = null;
        ShowLink(null);
    }

    // Attaching and removing pieces.

    [RelayCommand(CanExecute = nameof(CanAddDocument))]
    private async Task AddDocumentAsync()
    {
        // Without a picker, or when the pick is cancelled, nothing changes.
        if (Services.AppServices.Picker is not { } picker) return;
        if (await picker.PickFileAsync(Loc.T("documents.pick"), "*") is not { } source) return;

        try
        {
            // The list is cleared before copying, so a failed copy leaves no attachment and only
            // the message.
            Documents.Clear();
            Documents.Add(DocumentItem.Of(Services.AppServices.AddAttachment(
                source, BookingDocuments.Folder(_path, _trip, Context.Board.Bookings))));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Message = Loc.T("documents.addFailed", e.Message);
        }
        // Re-evaluated in every case, since the list may have changed even when the copy failed.
        AddDocumentCommand.NotifyCanExecuteChanged();
    }

    private bool CanAddDocument() => Documents.Count == 0;

    [RelayCommand]
    private void RemoveDocument(DocumentItem? item)
    {
        if (item is not null) Documents.Remove(item);
        AddDocumentCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private Task OpenDocumentAsync(DocumentItem? item) => DocumentItem.OpenAsync(item);

    // Saving and deleting.

    private Dictionary<string, JsonElement> Fields() => new()
    {
        ["tripTitle"] = Writes.Json(_trip.Title),
        ["category"] = Writes.Json(Category?.Value ?? "other"),
        ["status"] = Writes.Json(Status?.Value ?? "booked"),
        ["supplierTitle"] = Writes.Json(Writes.Blank(Supplier)),
        ["placeTitle"] = Writes.Json(Writes.Blank(PlaceTitle)),
        ["date"] = Writes.Json(Writes.Iso(Date)),
        ["amount"] = Writes.Json(Amount(AmountText)),
        ["currency"] = Writes.Json(Writes.Upper(Currency)),
        ["reference"] = Writes.Json(Writes.Blank(Reference)),
        ["payerTitle"] = Writes.Json(Payer?.Value),
        ["forTitles"] = Writes.Json(Chosen(For)),
        ["documentPath"] = Writes.Json(Writes.Blank(DocumentPath)),
        ["posting"] = Writes.Json(_posting)
    };

    [RelayCommand]
    private async Task Save()
    {
        // A title is required. Amount text may be blank, but if given it must parse, or Save stops
        // with a message and the sheet stays open.
        var title = TitleText.Trim();
        if (title.Length == 0) { Message = Loc.T("costs.needsTitle"); return; }
        if (AmountText.Trim().Length > 0 && Amount(AmountText) is null) { Message = Loc.T("trips.amountInvalid"); return; }
        var fields = Fields();

        using var db = Services.AppServices.OpenDb();
        // Without a writer, Save returns quietly and leaves the sheet open.
        if (Services.AppServices.WriterFor(db) is not { } writer) return;
        if (_uid is { } uid)
        {
            await Writes.SaveAsync(writer, "booking", uid, _before, fields);
            // The title is not among the fields sent for an existing booking; a change of title
            // goes through the rename instead.
            if (title != _title) await TravelRenaming.RenameAsync(db, writer, "booking", uid, _title, title);
        }
        else
        {
            // A new booking gets its title as a field, and the posting key is sent only when a
            // payment is linked.
            fields["title"] = Writes.Json(title);
            if (_posting is null) fields.Remove("posting");
            await writer.AddAsync("booking", fields);
        }
        // The sheet closes before the saved callback is awaited.
        IsOpen = false;
        await Saved();
    }

    [RelayCommand]
    private async Task Delete()
    {
        // A booking that was never saved has no uid, so there is nothing to delete.
        if (_uid is not { } uid) return;
        using var db = Services.AppServices.OpenDb();
        if (Services.AppServices.WriterFor(db) is not { } writer) return;
        await writer.DeleteAsync("booking", uid);
        IsOpen = false;
        await Saved();
    }
}
