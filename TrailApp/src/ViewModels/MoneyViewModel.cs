using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Data;
using Trail.Engine.Money;
using Trail.Engine.Ledger;

namespace TrailApp.ViewModels;

/// <summary>
/// Payments, on their own screen: the bills to pay and those owed to us,
/// the repeating costs, the purchases and the product book they buy from.
///
/// It reads <c>Stores.BillsAsync</c>, <c>Stores.PurchasesAsync</c> and the
/// rest out of the Data project on load; the writes it makes itself go
/// through the record writer.
/// </summary>
public partial class MoneyViewModel : ViewModelBase
{
    /// <summary>
    /// Awaited after this screen's own writes. The same callback goes to every sheet built below.
    /// </summary>
    private readonly Func<Task> _changed;

    // The choice for the products that carry no group
    private const string NoGroup = "\0";

    // FillProductGroups writes back to the choice it reads; this keeps that
    // write from refilling the list it is filling
    private bool _fillingGroups;

    /// <summary>
    /// The sheets are built in the order they need each other. Bill comes before Recurring and
    /// PurchaseSheet, which take it, and ProductSheet and ProductBatch come before PurchaseSheet.
    /// </summary>
    public MoneyViewModel(Func<Task> changed)
    {
        _changed = changed;
        Bill = new BillSheetViewModel(changed);
        Paid = new MarkPaidViewModel(changed);
        Pending = new PendingPaymentsViewModel(changed);
        Recurring = new RecurringSheetViewModel(changed, Bill);
        // Both lambdas read fields and properties when they are called, not now. PurchaseSheet is
        // only assigned further down, so OpenPurchase works only once the constructor has
        // finished.
        ProductSheet = new ProductSheetViewModel(changed)
        {
            // a product's history is the purchases that named it; read at
            // save time, so nothing is frozen from when the dialog opens
            Purchases = () => _purchases,

            OpenPurchase = p => PurchaseSheet.OpenEdit(_context, p),
        };
        ProductBatch = new ProductBatchViewModel(changed);
        // Bought is handed over as a method, so each call works from the purchases of the latest
        // load. A tick message from the form lands in TickedMessage.
        PurchaseSheet = new PurchaseSheetViewModel(changed, Bill, ProductSheet, ProductBatch)
        {
            Bought = Bought,
            Ticked = text => TickedMessage = text,
        };
    }

    /// <summary>The bill form; shopping uses it for the order it raises.</summary>
    public BillSheetViewModel Bill { get; }

    /// <summary>The form that marks a bill paid.</summary>
    public MarkPaidViewModel Paid { get; }

    /// <summary>Bills that found their way in, waiting to be filed.</summary>
    public PendingPaymentsViewModel Pending { get; }

    /// <summary>Repeating costs and their form.</summary>
    public RecurringSheetViewModel Recurring { get; }

    /// <summary>
    /// The form the purchases open. Shopping uses it too, for the bundle
    /// an order arrives as.
    /// </summary>
    public PurchaseSheetViewModel PurchaseSheet { get; }

    /// <summary>
    /// What the bundles can buy, and its dialog; the purchase form reads
    /// the book through <see cref="ProductsHeld"/>.
    /// </summary>
    public ProductSheetViewModel ProductSheet { get; }

    /// <summary>Several amounts of one thing to buy, at figures already written.</summary>
    public ProductBatchViewModel ProductBatch { get; }

    /// <summary>The open totals, per direction and currency.</summary>
    public ObservableCollection<MoneyStat> Stats { get; } = new();

    /// <summary>The bills, as the reading put them.</summary>
    public ObservableCollection<BillSection> BillSections { get; } = new();

    /// <summary>The costs, by status and then by name.</summary>
    public ObservableCollection<RecurringRow> RecurringRows { get; } = new();

    /// <summary>The purchases in the period, newest first.</summary>
    public ObservableCollection<PurchaseRow> PurchaseRows { get; } = new();

    [ObservableProperty] public partial string BillsEmpty { get; set; } = "";
    [ObservableProperty] public partial string RecurringHeading { get; set; } = "";
    [ObservableProperty] public partial string RecurringEmpty { get; set; } = "";
    [ObservableProperty] public partial string PurchasesHeading { get; set; } = "";
    [ObservableProperty] public partial string PurchasesEmpty { get; set; } = "";

    // Whether the screen may write; set on every load
    [ObservableProperty] public partial bool CanEdit { get; set; } = true;

    /// <summary>A meal order asked to open, by its path; shopping opens it.</summary>
    public event Action<string>? OpenMealOrder;

    // What the last load read
    private MoneyContext _context = MoneyContext.Empty;
    private IReadOnlyList<Stored<Bill>> _bills = [];
    private IReadOnlyList<Stored<RecurringCost>> _recurring = [];
    private IReadOnlyList<Stored<Purchase>> _purchases = [];

    // the meal orders among them, which open for editing in shopping
    private IReadOnlyList<Stored<Purchase>> _mealPurchases = [];

    // The period the screen found, kept to read the costs against it
    // whenever the screen reshapes itself: a search or a group change does
    // not read the folder again
    private string _from = "";
    private string _to = "";
    private string _period = "";

    /// <summary>Products, as the sheets found them in the period.</summary>
    public ObservableCollection<ProductSection> ProductSections { get; } = new();

    [ObservableProperty] public partial string ProductsEmpty { get; set; } = "";

    /// <summary>
    /// What the owner typed, free text over a product and its group and
    /// offers. The screen is reshaped on every key.
    /// </summary>
    [ObservableProperty] public partial string ProductSearch { get; set; } = "";

    /// <summary>
    /// Which group of products is shown; every group, one group, or the
    /// products the sheets gave none.
    /// </summary>
    [ObservableProperty] public partial ParaChoice? ProductGroup { get; set; }

    /// <summary>The groups to pick from, in the order the sheets have them.</summary>
    public ObservableCollection<ParaChoice> ProductGroups { get; } = new();

    // The product book, as the last load read it
    private StoredProducts _products = StoredProducts.Empty;

    /// <summary>
    /// CanEdit is set before anything is read, so it holds the new value even if a read throws.
    /// Every read shares the one database opened here.
    /// </summary>
    public async Task LoadAsync(LedgerData ledger, string home, bool canEdit)
    {
        CanEdit = canEdit;
        await using (var db = AppServices.OpenDb())
        {
            // The categories offered below join those used by bills, costs and purchases alike.
            _bills = await Stores.BillsAsync(db, default);
            _recurring = await Stores.RecurringAsync(db, default);
            _purchases = await Stores.PurchasesAsync(db, default);
            _mealPurchases = await SpaceReads.MealPurchasesAsync(db);
            _products = await ProductStore.ProductsAsync(db, default);
            _context = new MoneyContext(
                ledger,
                home,
                await Stores.CounterpartiesAsync(db, default),
                await Stores.AreaTitlesAsync(db, default),
                Categories.Choices(_bills.Select(b => b.Record.Category)
                    .Concat(_recurring.Select(r => r.Record.Category))
                    .Concat(_purchases.Select(p => p.Record.Category))),
                _bills,
                _products);
        }

        // Until Show has run, the period is empty text. A real day then sorts after both bounds,
        // so InPeriod finds nothing and the lists stay empty.
        Fill();
    }

    /// <summary>
    /// Keeps the period and reshapes what the last load read. Nothing is read from the database
    /// again.
    /// </summary>
    public void Show(string from, string to, string period)
    {
        _from = from;
        _to = to;
        _period = period;
        Fill();
    }

    /// <summary>
    /// AppServices.Today must be yyyy-MM-dd text; any other shape throws a FormatException here.
    /// </summary>
    private static DateOnly Today =>
        DateOnly.ParseExact(AppServices.Today, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Ordinal order over yyyy-MM-dd text is date order. Both bounds are inclusive, so a day equal
    /// to _to is in the period, and a missing day never is.
    /// </summary>
    private bool InPeriod(string? day) =>
        day is not null
        && string.CompareOrdinal(day, _from) >= 0
        && string.CompareOrdinal(day, _to) <= 0;

    /// <summary>
    /// Each part clears and refills only its own lists from the stored reads; none reads another's
    /// output.
    /// </summary>
    private void Fill()
    {
        FillBills();
        FillRecurring();
        FillPurchases();
        FillProducts();
    }

    [ObservableProperty] public partial string BillSearch { get; set; } = "";

    [ObservableProperty] public partial string PurchaseSearch { get; set; } = "";

    [ObservableProperty] public partial string BillsFound { get; set; } = "";

    [ObservableProperty] public partial string PurchasesFound { get; set; } = "";

    /// <summary>
    /// Every key refills the products, the group list and the reweigh count.
    /// </summary>
    partial void OnProductSearchChanged(string value) => FillProducts();

    partial void OnProductGroupChanged(ParaChoice? value)
    {
        // FillProductGroups sets ProductGroup while FillProducts is already running. Without this
        // guard that write would start a second, nested fill.
        if (!_fillingGroups) FillProducts();
    }

    partial void OnBillSearchChanged(string value) => FillBills();

    partial void OnPurchaseSearchChanged(string value) => FillPurchases();
}
