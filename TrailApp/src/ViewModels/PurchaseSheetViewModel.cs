using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Text.Json;
using TrailApp.ViewModels;
using Trail.Data;
using Trail.Engine;
using Trail.Engine.Ledger;
using Trail.Engine.Money;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// Edits a purchase: its company, dates, status, amount and lines, the bills
/// that settle it, and the product offers its lines record once it is stored.
/// </summary>
public partial class PurchaseSheetViewModel : MoneySheetViewModel {
  readonly BillSheetViewModel? _bills;
  readonly ProductSheetViewModel? ProductSheet;
  readonly ProductBatchViewModel? ProductBatch;
  public PurchaseSheetViewModel(Func<Task> saved, BillSheetViewModel? bills = null, ProductSheetViewModel? productSheet = null, ProductBatchViewModel? productBatch = null)
    : base(saved) {
    _bills = bills;
    this.ProductSheet = productSheet;
    this.ProductBatch = productBatch;
    SettlingBills = [];
    Items = [];
    computed = "";
    picks = [];
    _products = StoredProducts.Empty;
    Bought = () => new HashSet<(Guid Product, string Package)>();
  }

  StoredProducts _products;
  bool _ticksLists;
  decimal? _wholeDiscount;

  protected override string Family => "purchase";
  protected override DateTime? FilingDay => OrderDate;

  /// <summary>
  /// A bill can be made from the purchase when there is a bill sheet and the finance module is shown.
  /// </summary>
  public bool CanMakeBill => _bills is not null && ShownModules.IsShown(Module.Finance);

  public ObservableCollection<SettlingBill> SettlingBills { get; }

  [ObservableProperty] bool hasBills;

  /// <summary>The purchase's lines.</summary>
  public ObservableCollection<MoneyLineViewModel> Items { get; }

  public IReadOnlyList<Choice<PurchaseStatus>> Statuses =>
    Categories.PurchaseStatuses;

  /// <summary>When the purchase was ordered. Null means not set.</summary>
  [ObservableProperty] DateTime? orderDate;

  /// <summary>When the order arrived. Null means not set.</summary>
  [ObservableProperty] DateTime? deliveryDate;

  /// <summary>Where the purchase stands.</summary>
  [ObservableProperty] Choice<PurchaseStatus>? status;

  /// <summary>How the purchase totals, if its amounts have something to say. </summary>
  [ObservableProperty] string computed;
  
  [ObservableProperty][property: NotAnEdit]
  IReadOnlyList<ProductPickItem> picks;

  /// <summary>Asked to expand the named shopping lists by their ticked items.</summary>
  public Action<string>? Ticked { get; init;}

  MoneyLineViewModel NewItem() =>
    new(Update, []) {
      Picked = Apply,
      Describe = Describe
    };

  /// <summary>Fills a line in from a picked product, its offer's price, and its category and area where the sheet has none.</summary>
  void Apply(MoneyLineViewModel item, ProductPickItem pick) {
    item.Product = pick.Pick.Product.Id; item.Package = pick.Pick.Package.Id;
    item.Name = pick.Text;
    if(pick.Pick.Offer?.Price is { } price) item.AmountText = Writes.Figure(price);

    // Category and area come from the product only when the sheet has none, so choices already
    // made are kept.
    if(Category == null && pick.Pick.Product.Category is { } n) Category = CategoryOf(n);
    if(Area.Trim().Length == 0 && pick.Pick.Product.AreaTitle is { } a) Area = a;
  }

  /// <summary>
  /// Names what a line is bound to, or says the product is gone.
  /// </summary>
  string Describe(Guid? product, string package) {
    // A line without a product has no description; one whose product is no longer in the loaded
    // list says so.
    if(product == null) return "";
    var p = _products.Products.FirstOrDefault(x => x.Id == product);
    if(p == null) return Loc.T("product.gone");
    var pk = Products.PackageOf(p, package);
    return pk == null ? p.Title : $"{p.Title}, {ProductWords.Package(pk)}";
  }

  /// <summary>Lists the products that can be picked for the company.</summary>
  void ShowPicks() {
    List<ProductPickItem> all = [];
    all.AddRange(Products.Picks(Company, _products.Products, _products.Offers).Select(p => ProductPickItem.Of(p, Context.Home)));
    Picks = [.. all];
  }

  /// <summary>
  /// Opens the product sheet for a line that is not yet bound to a product,
  /// and binds the line to what it stores.
  /// </summary>
  [RelayCommand]
  void MakeProduct(MoneyLineViewModel? item) {
    if(ProductSheet is null || item is null || item.IsLinked) return;

    ProductSheet.OpenFromItem(
      item.Name, item.Amount, Company,
      Writes.Upper(Currency),
      Writes.Iso(OrderDate ?? DeliveryDate),
      Category, Area, _products, Context, Bought(),
      (product, package) => {
        // Replacing the stored product by id keeps it listed once, even when the sheet edited a
        // product it already had.
        _products = _products with {
          Products = _products.Products.Where(p => p.Id != product.Id).Append(product).ToArray()
        };
        item.Product = product.Id;
        item.Package = package;
        ShowPicks();
      },
      item.Scale is null ? null : item.PricePer?.Value);
  }

  /// <summary>Whether lines with a name but no product can be made into products.</summary>
  public bool HasLooseItems =>
    ProductBatch is not null && Items.Any(i => !i.IsLinked && i.Name.Trim().Length > 0);

  /// <summary>
  /// Opens a new purchase filled in from a read receipt, with the receipt as its document.
  /// </summary>
  public void OpenFromReceipt(MoneyContext context, ReceiptDraft draft, string? document) {
    // OpenNew resets the flags, so the receipt-only state is set after it: the discount at 153 and
    // list ticking at 174.
    OpenNew(context, draft.Date ?? AppServices.Today);
    // A seller that matches a known company name, ignoring case, takes that name's spelling, so
    // the purchase files under the existing company.
    Company = context.Names.FirstOrDefault(n => string.Equals(n, draft.Seller, StringComparison.OrdinalIgnoreCase))
      ?? draft.Seller;
    // A receipt marked delivered sets the delivery day to the order day. Through
    // OnDeliveryDateChanged this also moves a new purchase to delivered.
    if(draft.Delivered) DeliveryDate = OrderDate;
    Reference = draft.Reference;
    AmountText = Writes.Figure(draft.Total);
    Currency = draft.Currency;
    _wholeDiscount = draft.Discount;
    Items.Clear();
    foreach(var line in draft.Items) {
      var offer = Products.Match(line.Name, Company, _products.Offers);
      var byTitle = offer is null ? Products.ByTitle(line.Name, _products.Products) : null;
      var item = new MoneyLineViewModel(Update, []) {
        Name = line.Name,
        AmountText = Writes.Figure(line.Price),
        QuantityText = line.Quantity.ToString(Loc.Culture),
        DiscountText = line.Discount?.ToString("0.####", Loc.Culture) ?? "",
        Note = line.Note ?? "",
        Picked = Apply,
        Describe = Describe,
        Product = line.Product ?? offer?.Product ?? byTitle?.Item1,
        Package = line.Product is not null ? line.Package : offer?.Package ?? byTitle?.Item2
      };
      item.Weigh(line);
      Items.Add(item);
    }
    if(document != null) Documents.Add(DocumentItem.Of(document));
    // A receipt whose lines do not add up to its total still opens, with a warning rather than a
    // refusal.
    Message = draft.AddsUp ? "" : Loc.T("receipt.doesNotAddUp");
    _ticksLists = true;
    Update();
  }

  /// <summary>
  /// Hands the lines without a product to the batch sheet to make products of them.
  /// </summary>
  [RelayCommand]
  void MakeProducts() {
    if(ProductBatch is null) return;

    var loose = Items.Where(i => !i.IsLinked && i.Name.Trim().Length > 0).ToList();
    if(loose.Count == 0) return;

    ProductBatch.Open(loose, _products, AdoptProducts);
  }

  /// <summary>
  /// What has already been booked against what from this company.
  /// </summary>
  public Func<IReadOnlySet<(Guid Product, string Package)>> Bought { get; init; }

  /// <summary>
  /// Opens an empty purchase ordered on the given day.
  /// </summary>
  public void OpenNew(MoneyContext context, string day) {
    Reset(context, null, null, context.AccountsOf());
    _products = context.Products ?? StoredProducts.Empty;
    _wholeDiscount = null;
    _ticksLists = false;
    Items.Clear(); Items.Add(NewItem());
    OrderDate = Writes.Day(day); DeliveryDate = null;
    Status = Statuses.First(s => s.Value == PurchaseStatus.Ordered);
    ShowBills(null);
    Derive();
    Update();
    IsOpen = true;
  }

  void ShowBills(Purchase? purchase) {
    SettlingBills.Clear();
    // Settling bills are looked up only for a stored purchase; a new one starts with none.
    if(purchase is not null)
      foreach(var bill in SettlingBill.For(purchase, Context.Bills ?? []))
        SettlingBills.Add(bill);

    HasBills = SettlingBills.Count > 0;
    // CanMakeBill depends on module settings that may have changed since the last open, so it is
    // announced again here.
    OnPropertyChanged(nameof(CanMakeBill));
  }

  /// <summary>
  /// Opens a stored purchase for editing.
  /// </summary>
  public void OpenEdit(MoneyContext context, Stored<Purchase> stored) {
    Purchase p = stored.Record;
    Reset(context, stored.Uid, stored.Record, context.AccountsOf());
    _products = context.Products ?? StoredProducts.Empty;
    _wholeDiscount = null;
    _ticksLists = false;
    ShowDocuments(p.DocumentPaths);
    Items.Clear();
    TitleText = p.Title; Company = p.CompanyTitle ?? "";
    Reference = p.Reference;
    OrderDate = Writes.Day(p.Date); DeliveryDate = Writes.Day(p.DeliveryDate);
    Status = Statuses.First(s => s.Value == p.Status);
    AmountText = Writes.Figure(p.Amount);
    Currency = p.Currency ?? context.Home;
    Category = CategoryOf(p.Category);
    Area = p.AreaTitle ?? "";
    foreach(var line in p.Items) {
      var item = new MoneyLineViewModel(Update, []) {
        Name = line.Name,
        AmountText = Writes.Figure(line.Price),
        QuantityText = line.Quantity.ToString(Loc.Culture),
        DiscountText = line.Discount?.ToString(Loc.Culture) ?? "",
        Note = line.Note ?? "",
        Picked = Apply,
        Describe = Describe,
        Product = line.Product,
        Package = line.Package
      };
      item.Weigh(line);
      Items.Add(item);
    }
    ShowBills(p);
    Update();
    IsOpen = true;
  }

  /// <summary>
  /// Derives the title from the order day, the company and the reference.
  /// </summary>
  protected override void Derive() {
    var filed = OrderDate is { } day ? DateOnly.FromDateTime(day) : (DateOnly?)null;
    DerivedTitle = Bills.FinanceNoteStem(filed, Company, Reference);
    // The picks depend on the company, which also feeds the title, so they are rebuilt whenever
    // the title is derived.
    ShowPicks();
  }

  // The rows that have a name.
  IReadOnlyList<ExpenseLine> Lines => [
    .. Items.Where(i => i.Name.Trim().Length > 0).Select(i => i.Line)
  ];

  public static JsonElement ItemsJson(IEnumerable<ExpenseLine> lines) =>
    Writes.Json(lines.Select(l => new {
      name = l.Name,
      price = l.Price,
      quantity = l.Quantity,
      discount = l.Discount,
      note = l.Note,
      product = l.Product,
      package = l.Package,
      amount = l.Amount,
      amountUnit = l.AmountUnit,
      per = l.Per
    }));

  void Update() {
    // A stored purchase's own discount wins over one read from a receipt; a new purchase has no
    // Before, so only the receipt discount can apply.
    var total = (Before as Purchase)?.Discount ?? _wholeDiscount;
    var sum = Totals.LinesSubtotal(Lines);
    // Shipping only comes from the stored purchase, since this sheet has no field for it. When
    // AdjustedTotal gives null, the computed text is left empty.
    var per = Totals.AdjustedTotal(sum, total, (Before as Purchase)?.Shipping);
    Computed = per is null ? "" : Loc.T("money.linesComeTo",
      Formats.Money(per, Writes.Upper(Currency)));
    OnPropertyChanged(nameof(HasLooseItems));
  }

  [RelayCommand] void AddItem() { Items.Add(NewItem()); Update(); }
  [RelayCommand] void RemoveItem(MoneyLineViewModel? item) {
    if(item != null) Items.Remove(item);
    Update();
  }

  [RelayCommand]
  async Task SaveAsync() {
    if(await StoreAsync() is not null) await DoneAsync();
  }

  [RelayCommand]
  async Task MakeBillAsync() {
    // The purchase is stored before the bill sheet opens, so the bill is made from what was typed.
    // The context is taken before DoneAsync, since closing the sheet may change it.
    if(_bills is null || !CanMakeBill || await StoreAsync() is not { } stored) return;
    var context = Context;
    await DoneAsync();
    _bills.OpenFromPurchase(context, stored);
  }

  [RelayCommand]
  async Task OpenBillAsync(SettlingBill? bill) {
    if(_bills is null || !CanMakeBill || bill is null) return;
    // Stored first, like "make a bill", so opening another sheet never throws away what was typed.
    if(await StoreAsync() is null) return;
    var context = Context;
    await DoneAsync();
    _bills.OpenEdit(context, bill.Stored);
  }

  /// <summary>
  /// Stores the purchase, records the prices its lines were bought at as product offers,
  /// and ticks the bought items off the shopping lists when the purchase came from a receipt.
  /// </summary>
  async Task<Stored<Purchase>?> StoreAsync() {
    var amount = PostingSheetViewModel.ParseAmount(AmountText);
    // An empty amount is allowed and stored as null; only text that cannot be read as an amount is
    // refused.
    if(Title.Length == 0 || (AmountText.Trim().Length > 0 && amount == null)) {
      Message = Title.Length == 0 ? Loc.T("money.needsName") : Loc.T("problem.NoAmount");
      return null;
    }

    // A weighed line with a name must have a scale; unnamed lines are left out of Lines and are
    // not checked.
    if(Items.Any(i => i.IsWeighed && i.Name.Trim().Length > 0 && i.Scale is null)) {
      Message = Loc.T("money.badWeight");
      return null;
    }

    StoredProducts products;
    await using(var db = AppServices.OpenDb())
      products = await ProductStore.ProductsAsync(db);

    // Lines the user left unbound are matched against the offers just read from the database, not
    // the ones loaded when the sheet opened, so offers stored since then also count.
    foreach(var item in Items.Where(i => !i.Product.HasValue)) {
      var s = Products.Match(item.Name, Company, products.Offers);
      if(s is not null) { item.Product = s.Product; item.Package = s.Package; }
    }

    var values = new Dictionary<string, JsonElement> {
      ["title"] = Writes.Json(Title),
      ["reference"] = Writes.Json(Reference.Trim()),
      ["companyTitle"] = Writes.Json(Writes.Blank(Company)),
      ["areaTitle"] = Writes.Json(Writes.Blank(Area)),
      ["category"] = Writes.Json(Category?.Id),
      ["status"] = Writes.Json(ExpenseVocabulary.Id((Status ?? Statuses[0]).Value)),
      ["date"] = Writes.Json(Writes.Iso(OrderDate)),
      ["deliveryDate"] = Writes.Json(Writes.Iso(DeliveryDate)),
      ["amount"] = Writes.Json<decimal?>(amount is null ? null : Balances.RoundCents(amount.Value)),
      ["currency"] = Writes.Json(Writes.Upper(Currency)),
      ["items"] = ItemsJson(Lines),
      ["documentPaths"] = DocumentPaths()
    };
    // A new record gets every field this sheet does not edit written as null, and an empty
    // deliveries list, so the stored row has all its keys. An edit leaves those fields as they
    // were.
    if(IsNew) {
      foreach(var k in new[] { "projectTitle", "discount", "shipping", "vatRate", "vatAmount", "billTitle" })
        values[k] = Writes.Json<string?>(null);
      // The receipt's whole-purchase discount is only written on a new purchase; OpenEdit clears
      // it, so an edit never overwrites a stored discount.
      if(_wholeDiscount is { } discount) values["discount"] = Writes.Json(discount);
      values["deliveries"] = Writes.Json<object[]>([]);
    }

    Guid uid;
    await using(var db = AppServices.OpenDb()) {
      var writer = AppServices.WriterFor(db);
      // Without a writer nothing is stored and null tells the caller to keep the sheet open.
      if(writer is null) return null;

      if(Uid is { } known) {
        await Writes.SaveAsync(writer, "purchase", known, Before, values);
        uid = known;
      } else
        uid = await writer.AddAsync("purchase", values);

      // Offers are recorded after the purchase is written, in the same connection. Lines still
      // without a product after matching are handed over as they are, and OfferUpdates decides
      // what to record.
      var updates = Products.OfferUpdates(
        Writes.Blank(Company), Writes.Iso(OrderDate ?? DeliveryDate),
        Writes.Upper(Currency) ?? Context.Home, Lines, products.Offers, products.Products);
      foreach(var update in updates) {
        var offer = new ProductOffer {
          Product = update.Product,
          Package = update.Package,
          Company = update.Company,
          ArticleName = update.ArticleName,
          Price = update.Price,
          Currency = update.Currency,
          Seen = update.Seen
        };
        if(update.Existing is { } existing)
          await Writes.SaveAsync(writer, "productOffer", existing.Id,
            ProductStore.OfferValues(existing), ProductStore.OfferValues(offer));
        else
          await writer.AddAsync("productOffer", ProductStore.OfferValues(offer));
      }

      // Lists are only ticked once per receipt: the flag is cleared after the first store, so
      // saving again does not tick the same items twice. It stays set when the shopping module is
      // hidden.
      if(_ticksLists && ShownModules.IsShown(Module.Shopping)) {
        var lists = await ShoppingListStore.ShoppingListsAsync(db);
        var bought = ShoppingLists.Bought(lists.Lists, lists.Items, Writes.Blank(Company) ?? "", Lines);
        foreach(var item in bought)
          await writer.EditAsync("shoppingItem", item.Id, ShoppingListStore.ItemValues(item with { Done = true }));

        if(bought.Count > 0) {
          var names = lists.Lists
            .Where(l => bought.Any(b => b.List == l.Id))
            .Select(l => ShoppingListStore.Name(l) is { Length: > 0 } name ? name : Loc.T("shopping.unnamed"));
          Ticked?.Invoke(Loc.T("shopping.ticked",
            bought.Count.ToString(Loc.Culture), string.Join(", ", names)));
        }
        _ticksLists = false;
      }
    }

    // The returned record keeps the discount, shipping and bill title of the stored purchase,
    // which this sheet does not edit, so a bill made from it sees the same values.
    var previous = Before as Purchase;
    return new Stored<Purchase>(uid, "", new Purchase {
      Title = Title,
      Reference = Reference.Trim(),
      CompanyTitle = Writes.Blank(Company),
      AreaTitle = Writes.Blank(Area),
      Category = Category?.Id,
      Status = (Status ?? Statuses[0]).Value,
      Date = Writes.Iso(OrderDate),
      DeliveryDate = Writes.Iso(DeliveryDate),
      Amount = amount is null ? null : Balances.RoundCents(amount.Value),
      Currency = Writes.Upper(Currency),
      Items = Lines,
      Discount = previous?.Discount ?? _wholeDiscount,
      Shipping = previous?.Shipping,
      DocumentPaths = [.. Documents.Select(d => d.Path)],
      BillTitle = previous?.BillTitle
    });
  }

  [RelayCommand] Task DeleteAsync() => DeleteAsync("purchase");

  void AdoptProducts(IReadOnlyList<(MoneyLineViewModel Item, Product Product, string Package)> made) {
    _products = _products with {
      Products = _products.Products.Where(p => made.All(m => m.Product.Id != p.Id))
        .Concat(made.Select(m => m.Product).DistinctBy(p => p.Id)).ToArray()
    };
    foreach(var m in made) {
      m.Item.Product = m.Product.Id;
      m.Item.Package = m.Package;
    }
    ShowPicks();
    OnPropertyChanged(nameof(HasLooseItems));
  }

  partial void OnOrderDateChanged(DateTime? value) => Derive();

  partial void OnDeliveryDateChanged(DateTime? value) {
    // Setting a delivery day moves only a new purchase to delivered; clearing it moves only
    // delivered back to new. Other statuses are left as chosen.
    if(value is not null && Status?.Value == PurchaseStatus.Ordered)
      Status = Statuses.First(s => s.Value == PurchaseStatus.Delivered);
    else if(value is null && Status?.Value == PurchaseStatus.Delivered)
      Status = Statuses.First(s => s.Value == PurchaseStatus.Ordered);
  }
}
