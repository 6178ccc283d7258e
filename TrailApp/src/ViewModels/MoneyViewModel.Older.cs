using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Engine.Money;
using Trail.Engine.Plan;
using TrailApp.Localization;
using TrailApp.Services;
using TrailApp.Views;

namespace TrailApp.ViewModels;

/// <summary>
///  The money books for a period: the bills that fall in it, the recurring costs with their
///  occurrences, the purchases, and the products the family buys.
/// </summary>
public partial class MoneyViewModel : ViewModelBase
{
    /// <summary>
    /// The "\0" value cannot come from a trimmed group name, so choosing it means "no group" rather
    /// than any real group, while the empty string means every group.
    /// </summary>
    private const string NoGroup = "\0";

    private readonly Func<Task> _changed;
    private MoneyContext _context = MoneyContext.Empty;
    private IReadOnlyList<Stored<Bill>> _bills = [];
    private IReadOnlyList<Stored<RecurringCost>> _recurring = [];
    private IReadOnlyList<Stored<Purchase>> _purchases = [];
    private IReadOnlyList<Stored<Purchase>> _mealPurchases = [];
    private StoredProducts _products = StoredProducts.Empty;
    private string _from = "";
    private string _to = "";
    private string _period = "";

    public MoneyViewModel(Func<Task> changed)
    {
        _changed = changed;
        Bill = new BillSheetViewModel(changed);
        Paid = new MarkPaidViewModel(changed);
        Pending = new PendingPaymentsViewModel(changed);
        Recurring = new RecurringSheetViewModel(changed, Bill);
        ProductSheet = new ProductSheetViewModel(changed)
        {
            Purchases = () => _purchases,
            OpenPurchase = p => PurchaseSheet.OpenEdit(_context, p),
        };
        ProductBatch = new ProductBatchViewModel(changed);
        PurchaseSheet = new PurchaseSheetViewModel(changed, Bill, ProductSheet, ProductBatch)
        {
            Bought = Bought,
            Ticked = text => TickedMessage = text,
        };
    }

    public BillSheetViewModel Bill { get; }
    public MarkPaidViewModel Paid { get; }
    public PendingPaymentsViewModel Pending { get; }
    public RecurringSheetViewModel Recurring { get; }
    public PurchaseSheetViewModel PurchaseSheet { get; }
    public ProductSheetViewModel ProductSheet { get; }
    public ProductBatchViewModel ProductBatch { get; }

    /// <summary>Raised with the path of a week's order, which opens on that week's own page.</summary>
    public event Action<string>? OpenMealOrder;

    /// <summary>
    ///  The products the family buys, with what each costs where and which is cheapest.
    /// </summary>
    public ObservableCollection<ProductSection> ProductSections { get; } = [];

    [ObservableProperty]
    public partial string ProductsEmpty { get; set; } = "";

    [ObservableProperty]
    public partial string ProductSearch { get; set; } = "";

    /// <summary>
    ///  Which product group the list shows: one of <see cref="ProductGroups"/>, all of them,
    ///  or the products that have no group.
    /// </summary>
    [ObservableProperty]
    public partial ParaChoice? ProductGroup { get; set; }

    public ObservableCollection<ParaChoice> ProductGroups { get; } = [];

    [ObservableProperty]
    public partial string ReceiptMessage { get; set; } = "";

    [ObservableProperty]
    public partial string TickedMessage { get; set; } = "";

    [ObservableProperty]
    public partial string ReweighText { get; set; } = "";

    [ObservableProperty]
    public partial string ReweighMessage { get; set; } = "";

    /// <summary>How many bought items the scales could make exact.</summary>
    private int Unweighed()
    {
        // This counts items, not purchases: two purchases holding three reweighable items give 3.
        return _purchases.Sum(p => p.Record.Items.Count(i => Products.Reweighed(i) is not null));
    }

    /// <summary>Every item the scales have made exact, written to where it was bought.</summary>
    [RelayCommand]
    private async Task ReweighAsync()
    {
        if (!CanEdit) return;

        var count = 0;
        var db = AppServices.OpenDb();
        try
        {
            var writer = AppServices.WriterFor(db);
            if (writer is null) return;

            // Only purchases with at least one reweighable item are rewritten; the others are left
            // unchanged.
            foreach (var purchase in _purchases.Where(p => p.Record.Items.Any(i => Products.Reweighed(i) is not null)))
            {
                // The item list is written out whole, with the items that cannot be reweighed kept
                // as they were.
                var items = purchase.Record.Items.Select(i => Products.Reweighed(i) ?? i).ToList();
                // Counted before writing, so the message reports items sent even if the reload
                // happens later.
                count += purchase.Record.Items.Count(i => Products.Reweighed(i) is not null);
                await writer.EditAsync("purchase", purchase.Uid, new Dictionary<string, JsonElement>
                {
                    ["items"] = PurchaseSheetViewModel.ItemsJson(items),
                });
            }
        }
        finally
        {
            // OpenDb may return null; disposal is guarded the same way in every reader and writer
            // here.
            if (db is not null) await db.DisposeAsync();
        }

        // Reload after the writes so the page, and the reweigh count, come from the stored data.
        await _changed();
        ReweighMessage = Loc.T("product.reweighed", count.ToString(Loc.Culture));
    }

    /// <summary>Reads the bills, the recurring costs, the purchases and the products, and fills the page.</summary>
    public async Task LoadAsync(LedgerData ledger, string home, bool canEdit)
    {
        CanEdit = canEdit;

        var db = AppServices.OpenDb();
        try
        {
            // All stores are read on one connection, and the context is built before it closes,
            // because the context needs counterparties and titles from it.
            _bills = await Stores.BillsAsync(db);
            _recurring = await Stores.RecurringAsync(db);
            _purchases = await Stores.PurchasesAsync(db);
            // Every week's order the chef has made is a purchase, marked so, and belongs
            // beside the family's own.
            _mealPurchases = await SpaceReads.MealPurchasesAsync(db);
            _products = await ProductStore.ProductsAsync(db);

            _context = new MoneyContext(
                ledger,
                home,
                await Stores.CounterpartiesAsync(db),
                await Stores.AreaTitlesAsync(db),
                Categories.Choices(
                    _bills.Select(b => b.Record.Category)
                        .Concat(_recurring.Select(r => r.Record.Category))
                        .Concat(_purchases.Select(p => p.Record.Category))),
                _bills,
                _products);
        }
        finally
        {
            if (db is not null) await db.DisposeAsync();
        }

        Fill();
    }

    /// <summary>Shows the bills and the recurring costs that fall in a period.</summary>
    public void Show(string from, string to, string period)
    {
        _from = from;
        _to = to;
        _period = period;
        Fill();
    }

    private static DateOnly Today => DateOnly.ParseExact(AppServices.Today, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Ordinal comparison works because days are stored as yyyy-MM-dd, where text order equals date
    /// order; both ends are included.
    /// </summary>
    private bool InPeriod(string? day) => day is not null && string.CompareOrdinal(day, _from) >= 0 && string.CompareOrdinal(day, _to) <= 0;

    private void Fill()
    {
        FillBills();
        FillRecurring();
        FillPurchases();
        FillProducts();
    }

    [ObservableProperty]
    public partial string BillsEmpty { get; set; } = "";

    [ObservableProperty]
    public partial string RecurringHeading { get; set; } = "";

    [ObservableProperty]
    public partial string RecurringEmpty { get; set; } = "";

    [ObservableProperty]
    public partial string PurchasesHeading { get; set; } = "";

    [ObservableProperty]
    public partial string PurchasesEmpty { get; set; } = "";

    [ObservableProperty]
    public partial bool CanEdit { get; set; } = true;

    public ObservableCollection<MoneyStat> Stats { get; } = [];
    public ObservableCollection<BillSection> BillSections { get; } = [];
    public ObservableCollection<RecurringRow> RecurringRows { get; } = [];
    public ObservableCollection<PurchaseRow> PurchaseRows { get; } = [];

    private void FillBills()
    {
        Stats.Clear();
        BillSections.Clear();

        var today = Today;
        var all = _bills
            .Select(b => (Stored: b, Status: Bills.StatusOf(b.Record, today)))
            .OrderByDescending(x => Bills.IsOutstanding(x.Status))
            // Outstanding bills first, then by due date, oldest first.
            .ThenBy(x => x.Stored.Record.DueDate ?? "", StringComparer.Ordinal)
            .ToList();

        // What there is to do now, over every bill rather than the ones this page shows.
        var outstanding = all.Where(x => Bills.IsOutstanding(x.Status)).ToList();
        var directions = new[]
        {
            (BillDirection.Towards, Loc.T("money.owed")),
            (BillDirection.FromSomeone, Loc.T("money.owedToUs")),
        };

        foreach (var (direction, word) in directions)
        {
            var byCurrency = Currencies.SumByCurrency(
                outstanding.Where(x => x.Stored.Record.Direction == direction).Select(x => (x.Stored.Record.Amount, x.Stored.Record.Currency)),
                _context.Home);

            // "Owed" always shows a row, even when nothing is owed, while "owed to us" shows none;
            // each currency gets its own row.
            if (byCurrency.Count == 0 && direction == BillDirection.Towards)
                Stats.Add(new MoneyStat(word, "-", false));
            foreach (var (currency, amount) in byCurrency)
                Stats.Add(new MoneyStat(word, Formats.Money(amount, currency), direction == BillDirection.Towards));
        }

        // The bills that fall in the period, as the books will count them.
        var inPeriod = all.Where(x => InPeriod(x.Stored.Record.IssueDate ?? x.Stored.Record.DueDate)).ToList();

        static BillRow Row((Stored<Bill> Stored, BillStatus Status) x)
        {
            var bill = x.Stored.Record;
            // "Entered" only applies while the bill is still outstanding; once it is paid, its
            // paid status shows instead.
            var entered = !string.IsNullOrEmpty(bill.PaymentEntered) && Bills.IsOutstanding(x.Status);
            var details = new List<string>();
            if (bill.Reference is { Length: > 0 } reference) details.Add(reference);
            if (bill.IssueDate is { } issued) details.Add(Loc.T("money.issued", Formats.Date(issued)));
            if (bill.DueDate is { } due) details.Add(Loc.T("money.due", Formats.Date(due)));
            // The entered-on date is dropped once a paid date exists, since the paid date replaces
            // it.
            if (bill.PaymentEntered is { Length: > 0 } enteredOn && bill.PaidDate is null) details.Add(Loc.T("money.enteredOn", Formats.Date(enteredOn)));
            if (bill.PaidDate is { } paid) details.Add(Loc.T("money.paidOn", Formats.Date(paid)));

            return new BillRow(
                x.Stored,
                x.Status,
                bill.CompanyTitle ?? bill.Title,
                bill.Reference ?? "",
                string.Join(" · ", details),
                Formats.Money(bill.Amount, bill.Currency),
                entered ? Loc.T("money.statusEntered") : Categories.Status(x.Status))
            { IsEntered = entered };
        }

        var earlier = inPeriod.Where(x => x.Stored.Record.Direction == BillDirection.Towards).Select(Row).ToList();
        var received = inPeriod.Where(x => x.Stored.Record.Direction == BillDirection.FromSomeone).Select(Row).ToList();

        // An outstanding bill that falls outside the period, or has no date at all, is still
        // owed, and must not go missing from the list for that.
        var undated = outstanding.Where(x => !InPeriod(x.Stored.Record.IssueDate ?? x.Stored.Record.DueDate)).Select(Row).ToList();

        if (earlier.Count > 0)
            BillSections.Add(new BillSection(Loc.T("money.billsIn", _period), earlier));
        if (received.Count > 0)
            BillSections.Add(new BillSection(Loc.T("money.invoicesIn", _period), received));
        if (undated.Count > 0)
            BillSections.Add(new BillSection(Loc.T("money.owedElsewhere"), undated));

        BillsEmpty = _bills.Count == 0
            ? Loc.T("money.noBills")
            : inPeriod.Count == 0 ? Loc.T("money.nothingInPeriod") : "";
    }

    private void FillRecurring()
    {
        RecurringRows.Clear();
        RecurringHeading = Loc.T("money.recurringIn", _period);
        RecurringEmpty = _recurring.Count == 0 ? Loc.T("money.noRecurring") : "";

        foreach (var stored in _recurring
            .OrderBy(r => r.Record.Status)
            .ThenBy(r => r.Record.CompanyTitle ?? r.Record.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            var cost = stored.Record;
            // With no period set, _from is empty and no occurrences are counted.
            var inPeriod = _from.Length > 0 ? RecurringCosts.OccurrencesBetween(cost, _from, _to) : [];

            var range = cost.StartDate is null
                ? ""
                : cost.EndDate is null
                    ? Loc.T("money.since", Formats.Date(cost.StartDate))
                    : Loc.T("money.fromTo", Formats.Date(cost.StartDate), Formats.Date(cost.EndDate));

            // An interval of 1 shows just the cadence; 2 with monthly reads as "every 2" of that
            // cadence.
            var cadence = cost.Interval > 1
                ? Loc.T("money.every", cost.Interval, Categories.Cadence(cost.Cadence))
                : Categories.Cadence(cost.Cadence);

            RecurringRows.Add(new RecurringRow(
                stored,
                cost.CompanyTitle ?? cost.Title,
                cadence,
                Formats.Money(cost.Amount, cost.Currency),
                range,
                Categories.Label(cost.Category),
                Loc.T("money.occurrences", inPeriod.Count),
                Categories.Status(cost.Status),
                cost.Status == RecurringStatus.Active,
                NextToBill(cost, inPeriod, _to)));
        }
    }

    /// <summary>
    ///  The occurrence a bill made from this cost would be for: the first inside the period
    ///  being shown, or, in a period that holds none, the first the cost falls due after it.
    ///  None for a cost that is not active, or when the period's end cannot be read.
    /// </summary>
    internal static string? NextToBill(RecurringCost cost, IReadOnlyList<Occurrence> inPeriod, string to)
    {
        if (cost.Status != RecurringStatus.Active) return null;
        if (inPeriod.Count > 0) return inPeriod[0].Date;

        // The period end must be in yyyy-MM-dd form; anything else gives no next occurrence and no
        // bill button.
        if (!DateOnly.TryParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return null;

        // The search starts the day after the period: a period ending 2024-03-31 searches from
        // 2024-04-01 to the largest date that format can hold.
        var after = date.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return RecurringCosts.OccurrencesBetween(cost, after, "9999-12-31").FirstOrDefault()?.Date;
    }

    private void FillPurchases()
    {
        PurchaseRows.Clear();
        PurchasesHeading = Loc.T("money.purchasesIn", _period);

        // Meal orders are told apart by path, so a row can be marked and opened on its week's page
        // instead of the purchase sheet.
        var mine = _mealPurchases.Select(p => p.Path).ToHashSet(StringComparer.Ordinal);
        var inPeriod = _purchases
            .Concat(_mealPurchases)
            .Where(p => InPeriod(p.Record.Date))
            .OrderByDescending(p => p.Record.Date ?? "", StringComparer.Ordinal)
            .ToList();

        // The two lists are counted together so "no purchases" appears only when both are empty.
        PurchasesEmpty = _purchases.Count + _mealPurchases.Count == 0
            ? Loc.T("money.noPurchases")
            : inPeriod.Count == 0 ? Loc.T("money.nothingInPeriod") : "";

        foreach (var stored in inPeriod)
        {
            var item = stored.Record;
            var details = new List<string>();
            if (item.Reference.Length > 0) details.Add(item.Reference);
            if (item.Date is { } ordered) details.Add(Loc.T("money.ordered", Formats.Date(ordered)));
            if (item.DeliveryDate is { } delivered) details.Add(Loc.T("money.delivered", Formats.Date(delivered)));

            var shown = Purchases.StatusOf(item);
            // A written total takes precedence over the sum of the items; TotalsDisagree flags
            // when the two differ.
            var written = item.Amount ?? Purchases.ComputedTotalOf(item);
            PurchaseRows.Add(new PurchaseRow(
                stored,
                item.CompanyTitle ?? item.Title,
                item.Reference,
                string.Join(" · ", details),
                Formats.Money(written, item.Currency),
                Categories.Label(item.Category),
                shown == PurchaseShownStatus.Receipt ? "" : Categories.Status(shown),
                Purchases.TotalsDisagree(item))
            { IsMealOrder = mine.Contains(stored.Path) });
        }
    }

    /// <summary>
    ///  Opens the record a calendar entry was read from, found by its path, for editing; a
    ///  bill can open to be marked paid instead.
    /// </summary>
    public void Open(SpendKind kind, string path, bool markPaid)
    {
        // A week's order belongs to its week's plan, and opens there.
        if (kind == SpendKind.Purchase && _mealPurchases.Any(p => p.Path == path))
        {
            OpenMealOrder?.Invoke(path);
            return;
        }
        if (!CanEdit) return;

        switch (kind)
        {
            case SpendKind.Bill:
                if (_bills.FirstOrDefault(b => b.Path == path) is { } towards)
                {
                    if (markPaid)
                        Paid.Open(_context, towards);
                    else
                        Bill.OpenEdit(_context, towards);
                    return;
                }

                break;

            case SpendKind.Purchase:
                if (_purchases.FirstOrDefault(p => p.Path == path) is { } purchase)
                {
                    PurchaseSheet.OpenEdit(_context, purchase);
                    return;
                }

                break;

            case SpendKind.Recurring:
                // Unlike the other kinds, a recurring cost is never opened to be marked paid;
                // markPaid is ignored for it.
                if (_recurring.FirstOrDefault(r => r.Path == path) is { } cost)
                    Recurring.OpenEdit(_context, cost);

                break;
        }
    }

    /// <summary>Opens a document shown in the money books.</summary>
    [RelayCommand]
    private Task OpenDocumentAsync(DocumentItem item) => DocumentItem.OpenAsync(item);

    /// <summary>The bills a week's order could settle; none when the order is not known.</summary>
    public IReadOnlyList<SettlingBill> BillsForMealOrder(string path)
    {
        if (_mealPurchases.FirstOrDefault(p => p.Path == path) is not { } bought) return [];
        return SettlingBill.For(bought.Record, _bills);
    }

    /// <summary>Opens a new bill made from a week's order; false when that cannot be done.</summary>
    public bool BillForMealOrder(string path)
    {
        if (!CanEdit ||
            _mealPurchases.FirstOrDefault(p => p.Path == path) is not { } bought) return false;

        Bill.OpenFromPurchase(_context, bought, false);
        return true;
    }

    public StoredProducts ProductsHeld => _products;

    public IReadOnlyList<string> Sellers => _context.Names;

    /// <summary>Opens the purchase sheet filled with a receipt read elsewhere.</summary>
    public bool OpenPurchaseFrom(ReceiptDraft draft)
    {
        if (!CanEdit) return false;

        PurchaseSheet.OpenFromReceipt(_context, draft, null);
        return true;
    }

    public bool OpenBill(SettlingBill bill)
    {
        if (!CanEdit) return false;

        Bill.OpenEdit(_context, bill.Stored);
        return true;
    }

    [RelayCommand]
    private void NewBill()
    {
        // New bills and purchases default to today when it falls in the period, otherwise to the
        // period's last day.
        if (CanEdit) Bill.OpenNew(_context, InPeriod(AppServices.Today) ? AppServices.Today : _to);
    }

    [RelayCommand]
    private void EditBill(BillRow? row)
    {
        if (CanEdit && row is not null)
            Bill.OpenEdit(_context, row.Stored);
    }

    [RelayCommand]
    private void MarkPaid(BillRow? row)
    {
        if (CanEdit && row is not null)
            Paid.Open(_context, row.Stored);
    }

    [RelayCommand]
    private void OpenPending()
    {
        if (CanEdit) Pending.Open(_context.Home);
    }

    /// <summary>Marks a bill's payment as entered today, or takes the mark off again.</summary>
    [RelayCommand]
    private async Task ToggleEnteredAsync(BillRow? row)
    {
        if (!CanEdit || row is null || !row.CanMarkEntered) return;

        var db = AppServices.OpenDb();
        try
        {
            var writer = AppServices.WriterFor(db);
            if (writer is null) return;

            await writer.EditAsync("bill", row.Stored.Uid, new Dictionary<string, JsonElement>
            {
                ["paymentEntered"] = Writes.Json<string?>(row.IsEntered ? null : AppServices.Today),
            });
        }
        finally
        {
            if (db is not null) await db.DisposeAsync();
        }

        await _changed();
    }

    [RelayCommand]
    private void NewRecurring()
    {
        // A new recurring cost defaults to the period's first day, not its last, when today is
        // outside it.
        if (CanEdit) Recurring.OpenNew(_context, InPeriod(AppServices.Today) ? AppServices.Today : _from);
    }

    [RelayCommand]
    private void EditRecurring(RecurringRow? row)
    {
        if (CanEdit && row is not null)
            Recurring.OpenEdit(_context, row.Stored);
    }

    [RelayCommand]
    private void BillFromRecurring(RecurringRow? row)
    {
        // The period's own occurrence when there is one, the next one to fall due when
        // there is not.
        if (CanEdit && row?.Next is { } when)
            Bill.OpenFromRecurring(_context, row.Stored.Record, when);
    }

    [RelayCommand]
    private void NewPurchase()
    {
        if (CanEdit) PurchaseSheet.OpenNew(_context, InPeriod(AppServices.Today) ? AppServices.Today : _to);
    }

    [RelayCommand]
    private void EditPurchase(PurchaseRow? row)
    {
        // A week's order is opened on that week's own page.
        if (row?.IsMealOrder == true)
        {
            OpenMealOrder?.Invoke(row.Stored.Path);
            return;
        }

        if (CanEdit && row is not null)
            PurchaseSheet.OpenEdit(_context, row.Stored);
    }

    /// <summary>Fills <see cref="ProductGroups"/>, keeping whichever group was chosen when it still exists.</summary>
    private void FillProductGroups()
    {
        var chosen = ProductGroup?.Value ?? "";

        var groups = _products.Products.Select(p => p.Group.Trim())
            .Where(g => g.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Order(StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        var choices = new List<ParaChoice> { new("", Loc.T("product.allGroups")) };
        choices.AddRange(groups.Select(g => new ParaChoice(g, g)));

        // Products with no group get a choice of their own.
        var childless = _products.Products.Any(p => p.Group.Trim().Length == 0);
        if (childless) choices.Add(new ParaChoice(NoGroup, Loc.T("product.noGroup")));

        // Nothing changed: the list and the choice stay as they are.
        if (choices.SequenceEqual(ProductGroups) && ProductGroup is not null) return;

        // Clearing the list and setting ProductGroup raise OnProductGroupChanged; the flag stops
        // that from calling FillProducts again while FillProducts is already running.
        _fillingGroups = true;
        ProductGroups.Clear();
        foreach (var choice in choices) ProductGroups.Add(choice);
        // The chosen group is matched again by value, without regard to case, because the
        // ParaChoice objects are new; when it no longer exists the list falls back to all groups.
        ProductGroup = ProductGroups.FirstOrDefault(c => string.Equals(c.Value, chosen, StringComparison.CurrentCultureIgnoreCase))
            ?? ProductGroups[0];
        _fillingGroups = false;
    }

    private bool _fillingGroups;

    /// <summary>
    /// Each product and package pair is listed once, however many purchases hold it; items with no
    /// product or package are left out.
    /// </summary>
    public IReadOnlySet<(Guid, string)> Bought() => _purchases
        .SelectMany(p => p.Record.Items)
        .Where(i => i.Product.HasValue && i.Package is not null)
        .Select(i => (i.Product!.Value, i.Package!))
        .ToHashSet();

    private void FillProducts()
    {
        var unweighed = Unweighed();
        ReweighText = unweighed > 0 ? Loc.T("product.reweigh", unweighed.ToString(Loc.Culture)) : "";

        FillProductGroups();
        ProductSections.Clear();

        var search = ProductSearch.Trim();
        var chosen = ProductGroup?.Value ?? "";

        // A group is matched by its name, trimmed and without regard to case.
        bool ProductFitsChosenGroup(Product p) => chosen.Length == 0 ||
            (chosen == NoGroup ? p.Group.Trim().Length == 0 : string.Equals(p.Group.Trim(), chosen, StringComparison.CurrentCultureIgnoreCase));
        bool Matches(Product p) => ProductFitsChosenGroup(p) &&
            (search.Length == 0 ||
                p.Title.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                p.Group.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                _products.Offers.Any(o => o.Product == p.Id && o.ArticleName.Contains(search, StringComparison.CurrentCultureIgnoreCase)));

        // Retired products are kept here so the empty message counts them, and they are shown in
        // their own section below instead of under their groups.
        var shown = _products.Products.Where(Matches).ToList();
        ProductsEmpty = _products.Products.Count == 0
            ? Loc.T("product.none")
            : shown.Count == 0 ? Loc.T("product.noneFound") : "";

        foreach (var group in shown
            .Where(p => !p.Retired)
            .GroupBy(p => p.Group, StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(g => g.Key.Length == 0)
            .ThenBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase))
        {
            ProductSections.Add(new ProductSection(
                group.Key.Length > 0 ? group.Key : Loc.T("product.noGroup"),
                [.. group.Select(Row)]));
        }

        // And what is no longer bought, at the end under a heading of its own, so the
        // groups above are what the family would fill a list from.
        var retired = shown.Where(p => p.Retired).ToList();
        if (retired.Count > 0)
            ProductSections.Add(new ProductSection(Loc.T("product.retiredHeading"), [.. retired.Select(Row)]));
    }

    private ProductRow Row(Product product)
    {
        var offers = _products.Offers.Where(o => o.Product == product.Id).ToList();
        var line = Products.Cheapest(product, offers, _context.Home, _context.ShopOff);
        // The price line names the shop discount only when the cheapest offer's seller has one;
        // offers without a currency are in the home currency.
        var price = line is not { } cheapest
            ? ""
            : _context.ShopOff(cheapest.Offer.Company) is not { } shop
                ? Loc.T("product.cheapest", ProductWords.PerUnit(cheapest.PerUnit, cheapest.Package,
                    cheapest.Offer.Currency ?? _context.Home), cheapest.Offer.Company)
                : Loc.T("product.cheapestAfterShop", ProductWords.PerUnit(cheapest.PerUnit, cheapest.Package,
                    cheapest.Offer.Currency ?? _context.Home), cheapest.Offer.Company, shop.ToString("0.##", Loc.Culture));

        var where = string.Join(", ", offers.Select(o => o.Company)
            .Distinct(StringComparer.CurrentCultureIgnoreCase));

        return new ProductRow(product, product.Title,
            string.Join(" · ", product.Packages.Select(ProductWords.Package)), price, where);
    }

    [RelayCommand]
    private void NewProduct()
    {
        if (CanEdit) ProductSheet.Open(null, _products, _context, Bought());
    }

    [RelayCommand]
    private void EditProduct(ProductRow? row)
    {
        if (CanEdit && row is not null)
            ProductSheet.Open(row.Product, _products, _context, Bought());
    }

    partial void OnProductSearchChanged(string value) => FillProducts();

    partial void OnProductGroupChanged(ParaChoice? value)
    {
        if (!_fillingGroups) FillProducts();
    }

    /// <summary>Reads a receipt PDF and opens the purchase sheet filled with it.</summary>
    [RelayCommand]
    private async Task ImportReceiptAsync()
    {
        if (!CanEdit || AppServices.Picker is not { } picker) return;
        var file = await picker.PickFileAsync(Loc.T("receipt.pick"), "*.pdf");
        if (file is null) return;

        ReceiptMessage = "";
        TickedMessage = "";
        ReceiptDraft? draft;
        try
        {
            var bytes = await File.ReadAllBytesAsync(file);
            // Parsing runs on a worker thread so the window stays responsive while a large PDF is
            // read.
            draft = await Task.Run(() => ReceiptReader.Read(ReceiptReader.Lines(bytes)));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            Problems.Log(error);
            ReceiptMessage = Loc.T("receipt.unreadable");
            return;
        }

        // A PDF that reads fine but is not a known receipt layout gives null, which has its own
        // message.
        if (draft is null)
        {
            ReceiptMessage = Loc.T("receipt.unknown");
            return;
        }

        // The receipt goes into the folder where the books keep documents. A copy that
        // cannot be made does not cost the entry; the sheet opens without it.
        string? copy = null;
        try
        {
            // The document folder is chosen by the receipt's date, or today's when the receipt has
            // none.
            copy = AppServices.AddAttachment(file, Attachments.DocumentFolder("purchase", draft.Date ?? AppServices.Today));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Problems.Log(error);
        }

        PurchaseSheet.OpenFromReceipt(_context, draft, copy);
    }
}
