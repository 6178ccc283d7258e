/*
 * Fills an edit sheet from a stored product, or from nothing for a new one, and lets the user
 * change its fields, package rows and seller offers before writing them through the database
 * writer. Open must run first: it sets the product, the product and offer lists, the bought
 * package pairs and the home currency that every later command reads. The price history section
 * builds rows, yearly lines and one chart line per seller from the purchases read at open, and can
 * link unlinked purchase items to this product. Delete and merge take two steps: one command
 * raises a confirming flag, and a confirm command does the writes, closes the sheet and awaits the
 * saved callback.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Business;
using Trail.Engine.Ledger;
using Trail.Engine.Money;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>Creates or edits one product with its packages and the prices it is sold at.</summary>
public partial class ProductSheetViewModel : EditSheet
{
    /// <summary>How many history rows show before the rest is asked for.</summary>
    public const int HistoryShown = 12;

    /// <summary>
    /// Awaited last after every successful write (link, save, delete, merge) so the owner can read
    /// its data again.
    /// </summary>
    readonly Func<Task> saved;
    /// <summary>
    /// The product as stored when the sheet opened; null means a new product. Save compares new
    /// values against it.
    /// </summary>
    Product? product;
    /// <summary>
    /// Products and offers as passed to Open, used for the group list, the title clash check, merge
    /// choices and the offers a save removes; it is not read again before saving.
    /// </summary>
    StoredProducts all = StoredProducts.Empty;
    /// <summary>
    /// Pairs of product id and package id that purchases name; RemovePackage refuses a listed pair
    /// and Delete refuses any product found here.
    /// </summary>
    IReadOnlySet<(Guid Product, string Package)> bought = new HashSet<(Guid, string)>();
    /// <summary>
    /// Every row FillHistory built; History shows a subset of these.
    /// </summary>
    private IReadOnlyList<PriceEntryRow> _historyRows = [];
    /// <summary>
    /// Purchases read at open; LinkPurchasesAsync swaps in the edited ones so the history redraws
    /// without a fresh read.
    /// </summary>
    private IReadOnlyList<Stored<Purchase>> _purchases = [];
    /// <summary>
    /// Replaced by Open from the money context; new offers, history sums and the chart unit use it.
    /// </summary>
    string home = "CHF";

    public ProductSheetViewModel(Func<Task> saved) => this.saved = saved;

    /// <summary>All purchases, for the price history and the merge count.</summary>
    [NotAnEdit] public Func<IReadOnlyList<Stored<Purchase>>>? Purchases { get; init; }

    /// <summary>Where a history row's purchase opens. Set by the owner.</summary>
    [NotAnEdit] public Action<Stored<Purchase>>? OpenPurchase { get; init; }

    [ObservableProperty] public partial bool IsNew { get; set; } = true;
    [ObservableProperty] public partial string Title { get; set; } = "";
    [ObservableProperty] public partial string Group { get; set; } = "";
    [NotAnEdit] public ObservableCollection<string> Groups { get; } = [];

    /// <summary>The categories a product can be given.</summary>
    [NotAnEdit] public ObservableCollection<CategoryChoice> CategoryChoices { get; } = [];
    /// <summary>
    /// Open builds a choice from the stored id when that id is not among CategoryChoices, so an
    /// unlisted category is kept.
    /// </summary>
    [ObservableProperty] public partial CategoryChoice? Category { get; set; }

    [NotAnEdit] public ObservableCollection<string> Areas { get; } = [];
    [ObservableProperty] public partial string Area { get; set; } = "";

    [NotAnEdit] public ObservableCollection<string> Names { get; } = [];
    [ObservableProperty] public partial string Note { get; set; } = "";
    [ObservableProperty] public partial bool Retired { get; set; }
    [ObservableProperty] public partial string Message { get; set; } = "";

    /// <summary>The packages. Never empty while open: a product without any gets one blank row.</summary>
    public ObservableCollection<PackageRowViewModel> Packages { get; } = [];
    /// <summary>
    /// Each row holds a PackageRowViewModel instance rather than a package id, so removing a
    /// package must also remove its offers.
    /// </summary>
    public ObservableCollection<OfferRowViewModel> Offers { get; } = [];

    [ObservableProperty, NotAnEdit] public partial bool IsConfirmingDelete { get; set; }

    /// <summary>The products this one could be merged into — every other product.</summary>
    [NotAnEdit] public ObservableCollection<Choice<Product>> MergeChoices { get; } = [];
    /// <summary>
    /// Picking another target cancels a pending confirmation, see OnMergeIntoChanged.
    /// </summary>
    [ObservableProperty, NotAnEdit] public partial Choice<Product>? MergeInto { get; set; }
    [ObservableProperty, NotAnEdit] public partial bool IsConfirmingMerge { get; set; }
    [ObservableProperty, NotAnEdit] public partial string MergeAsk { get; set; } = "";

    /// <summary>The history rows shown.</summary>
    [NotAnEdit] public ObservableCollection<PriceEntryRow> History { get; } = [];

    /// <summary>One line per year: purchases, packages and what was spent.</summary>
    [NotAnEdit] public ObservableCollection<string> Years { get; } = [];

    [NotAnEdit] public ObservableCollection<PriceChartLine> ChartLines { get; } = [];
    [NotAnEdit] public ObservableCollection<LegendItem> ChartLegend { get; } = [];
    [ObservableProperty, NotAnEdit] public partial string ChartUnit { get; set; } = "";
    [ObservableProperty, NotAnEdit] public partial bool HasChart { get; set; }
    [ObservableProperty, NotAnEdit] public partial string HistoryEmpty { get; set; } = "";
    [ObservableProperty, NotAnEdit] public partial string LinkText { get; set; } = "";
    [ObservableProperty, NotAnEdit] public partial string HistoryMessage { get; set; } = "";
    [ObservableProperty, NotAnEdit] public partial string HistoryMoreText { get; set; } = "";

    /// <summary>
    /// Shows the first HistoryShown rows plus any later row marked doubtful, or every row when
    /// asked. With 20 rows and row 15 doubtful, 13 are shown.
    /// </summary>
    private void ShowHistory(bool all)
    {
        History.Clear();
        for (var i = 0; i < _historyRows.Count; i++)
            if (all || i < HistoryShown || _historyRows[i].IsDoubtful) History.Add(_historyRows[i]);
        // The show-all text appears only while some rows are hidden, and carries the full row
        // count.
        HistoryMoreText = History.Count < _historyRows.Count
            ? Loc.T("product.historyAll", _historyRows.Count.ToString(Loc.Culture)) : "";
    }

    [RelayCommand] private void ShowAllHistory() => ShowHistory(all: true);

    /// <summary>A row opens its purchase, unless there is unsaved work here.</summary>
    [RelayCommand]
    private void OpenHistoryPurchase(PriceEntryRow? row)
    {
        if (row is null) return;
        // A row whose purchase is not among those loaded at open, or a sheet with no owner
        // handler, does nothing.
        Stored<Purchase>? purchase = _purchases.FirstOrDefault(p => p.Uid == row.Entry.Purchase);
        if (purchase is null || OpenPurchase is null) return;
        // Leaving now would drop unsaved edits, so the sheet stays open and asks for a save first.
        if (Unsaved.HasChanges) { HistoryMessage = Loc.T("product.historySaveFirst"); return; }
        IsOpen = false;
        OpenPurchase(purchase);
    }

    /// <summary>Links the unlinked items the history found to this product, then draws the
    /// history again.</summary>
    [RelayCommand]
    private async Task LinkPurchasesAsync()
    {
        // A new product has no history to link.
        if (product is null) return;
        // Against the purchases this sheet opened with, not a fresh read.
        var pairs = _purchases.Select(p => (p.Uid, p.Record)).ToList();
        // Each found item gives its purchase uid, its index in that purchase's item list and the
        // package to set.
        IReadOnlyList<(Guid Purchase, int Index, string Package)> found =
            PriceHistory.Unlinked(product, all.Offers, pairs);
        if (found.Count == 0) return;

        var changed = new List<Stored<Purchase>>();
        await using (TrailDb db = AppServices.OpenDb())
        {
            // Without a writer nothing is written, and the history and owner are left as they
            // were.
            if (AppServices.WriterFor(db) is { } writer)
                foreach (IGrouping<Guid, (Guid Purchase, int Index, string Package)> group in
                         found.GroupBy(f => f.Purchase))
                {
                    // The group key came from _purchases, so a match exists; grouping writes each
                    // purchase once with all its item changes.
                    Stored<Purchase> stored = _purchases.First(p => p.Uid == group.Key);
                    var items = stored.Record.Items.ToList();
                    foreach ((Guid _, var index, var package) in group)
                        items[index] = items[index] with { Product = product.Id, Package = package };
                    await writer.EditAsync("purchase", stored.Uid,
                        new Dictionary<string, JsonElement> { ["items"] = PurchaseSheetViewModel.ItemsJson(items) });
                    // A local copy with the new items, used to redraw the history below.
                    changed.Add(stored with { Record = stored.Record with { Items = items } });
                }
            else
                return;
        }

        // Swaps each edited purchase in by uid and keeps the others, so FillHistory now sees the
        // links.
        _purchases = [.. _purchases.Select(p => changed.FirstOrDefault(c => c.Uid == p.Uid) ?? p)];
        FillHistory();
        // The count is of items linked, not purchases.
        HistoryMessage = Loc.T("product.historyLinked", found.Count.ToString(Loc.Culture));
        // The sheet stays open; the owner fills in again.
        await saved();
    }

    /// <summary>Opens an empty product, named for an item being entered. <paramref name="weighed"/>
    /// fills in the first package.</summary>
    public void OpenFromItem(string name, decimal? price, string company,
        string? currency, string? day, CategoryChoice? category, string area,
        StoredProducts all, MoneyContext context,
        IReadOnlySet<(Guid Product, string Package)> bought, Action<Product, string> made,
        ProductBasis? weighed = null)
    {
        // Opening with no product gives a blank new-product sheet with one empty package row,
        // which the lines below fill in.
        Open(null, all, context, bought);
        // Set after Open because Open clears it; SaveAsync hands the new product and its first
        // package back through it.
        _made = made;
        // With a weighed basis the title comes from Products.FromName; otherwise the name is kept
        // as typed, trimmed.
        Title = weighed is null ? name.Trim() : Products.FromName(name).Title;
        if (weighed is not null)
        {
            Packages[0].CountText = "1";
            // Written in invariant culture with up to three decimals: 0.5 gives "0.5", 2 gives
            // "2".
            Packages[0].SizeText = weighed.Size.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
            // The weighed unit must be one of ProductWords.Units, or First throws.
            Packages[0].Unit = ProductWords.Units.First(u => u.Value == weighed.Unit);
        }
        Category = category;
        Area = area;
        // An offer row is added only when a company is named; it is tied to the first package and
        // uses the item's currency, or home when that is null.
        if (company.Trim().Length > 0)
            Offers.Add(new OfferRowViewModel
            {
                ShopOff = _shopOff, Company = company.Trim(), Package = Packages[0],
                ArticleName = name.Trim(), PriceText = Writes.Figure(price),
                Currency = currency ?? context.Home, Seen = day,
                SeenText = day is null ? "" : Loc.T("product.seen", Formats.Date(day))
            });
        Settled();
    }
    /// <summary>
    /// Per-shop lookup from the money context, handed to every offer row.
    /// </summary>
    Func<string, decimal?>? _shopOff;
    /// <summary>
    /// Null unless the sheet was opened from an item name.
    /// </summary>
    Action<Product, string>? _made;

    public void Open(Product? product, StoredProducts all, MoneyContext context,
        IReadOnlySet<(Guid Product, string Package)> bought)
    {
        this.product = product;
        this.all = all;
        this.bought = bought;
        home = context.Home;
        _shopOff = context.ShopOff;
        // Cleared so a plain open never calls back the caller of an earlier OpenFromItem.
        _made = null;

        IsNew = product is null;
        // Non-empty groups, distinct and sorted case-insensitively in the current culture; "Dairy"
        // and "dairy" make one entry.
        Replace(Groups, all.Products.Select(p => p.Group)
            .Where(g => g.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Order(StringComparer.CurrentCultureIgnoreCase));
        Replace(Names, context.Names);
        Replace(Areas, context.Areas);
        Replace(CategoryChoices, context.Categories);

        Title = product?.Title ?? "";
        Group = product?.Group ?? "";
        var category = product?.Category;
        Category = category is null ? null
            : CategoryChoices.FirstOrDefault(c => c.Id == category) ?? new CategoryChoice(category);
        Area = product?.AreaTitle ?? "";
        Note = product?.Note ?? "";
        Retired = product?.Retired ?? false;

        Packages.Clear();
        foreach (ProductPackage package in product?.Packages ?? [])
            Packages.Add(PackageRowViewModel.Of(package));
        // Keeps the rule that an open sheet has at least one package row.
        if (Packages.Count == 0) Packages.Add(new PackageRowViewModel());

        Offers.Clear();
        // Each row remembers its stored offer as Before so save can tell edits from new offers. An
        // offer whose package id matches no row gets a null Package, which save rejects.
        if (product is not null)
            foreach (ProductOffer offer in all.Offers.Where(o => o.Product == product.Id))
                Offers.Add(new OfferRowViewModel
                {
                    ShopOff = _shopOff,
                    Before = offer, Company = offer.Company,
                    Package = Packages.FirstOrDefault(p => p.Id == offer.Package),
                    ArticleName = offer.ArticleName,
                    PriceText = Writes.Figure(offer.Price),
                    Currency = offer.Currency ?? home, Seen = offer.Seen,
                    SeenText = offer.Seen is null ? "" : Loc.T("product.seen", Formats.Date(offer.Seen))
                });

        Message = "";
        IsConfirmingDelete = false;
        IsConfirmingMerge = false;
        MergeInto = null;
        MergeAsk = "";
        // Every other product, labelled with its title and, when it has packages, their texts in
        // parentheses.
        Replace(MergeChoices, product is null ? [] : all.Products
            .Where(p => p.Id != product.Id)
            .Select(p => new Choice<Product>(p, p.Packages.Count > 0
                ? p.Title + " (" + string.Join(", ", p.Packages.Select(ProductWords.Package)) + ")"
                : p.Title)));
        // New products read no purchases, and a missing Purchases source gives none.
        this._purchases = product is null ? [] : Purchases?.Invoke() ?? [];
        FillHistory();
        IsOpen = true;
    }

    /// <summary>
    /// Clears every history output first so a redraw never mixes with the last one.
    /// </summary>
    private void FillHistory()
    {
        History.Clear();
        _historyRows = [];
        HistoryMoreText = "";
        Years.Clear();
        ChartLines.Clear();
        ChartLegend.Clear();
        HistoryMessage = "";
        // With no product every history text is blanked and the chart is hidden.
        if (product is not { } p) { LinkText = ChartUnit = HistoryEmpty = ""; HasChart = false; return; }

        IReadOnlyList<(Guid Uid, Purchase Record)> pairs = [.. _purchases.Select(p => (p.Uid, p.Record))];
        IReadOnlyList<PriceEntry> entries = PriceHistory.Of(p, pairs, home);
        // Kept, so the rest can be shown on request.
        _historyRows = [.. entries.Select(PriceEntryRow.Of)];
        ShowHistory(all: false);

        foreach (PriceYear year in PriceHistory.Years(entries, home))
            Years.Add(Loc.T("product.historyYear",
                year.Year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                year.Purchases.ToString(Loc.Culture),
                year.Packages.ToString(Loc.Culture),
                Formats.Money(year.Spent, home)));

        // One line per seller the history has.
        IReadOnlyList<PriceSeries> series = PriceHistory.Series(entries, home);
        for (var i = 0; i < series.Count; i++)
        {
            // Colours repeat: with five colours, the sixth seller gets the first colour again.
            var colour = BusinessLists.Colors[i % BusinessLists.Colors.Count];
            ChartLines.Add(new PriceChartLine(colour,
                [.. series[i].Points.Select(p => (
                    DateOnly.ParseExact(p.Day, "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None),
                    (double)p.PerUnit))]));
            ChartLegend.Add(new LegendItem(
                series[i].Company.Length > 0
                    ? series[i].Company : Loc.T("product.historyNoSeller"), colour));
        }

        // A line of one is a point — nothing to draw, and a chart with nothing on it is noise
        // beside the list it draws from.
        if (ChartLines.Sum(l => l.Points.Count) < 2)
        {
            ChartLines.Clear();
            ChartLegend.Clear();
        }

        // The chart unit comes from the first entry with a per-unit price, a day and the home
        // currency, compared upper-case.
        PriceEntry? rated = entries.FirstOrDefault(e => e.PerUnit is not null
                                                        && e.Currency == home.ToUpperInvariant()
                                                        && e.Day is not null);
        ProductMeasure? amount = rated is null ? null : PriceHistory.MeasureOf(rated);
        // The text key is built from the measure's name; with no chart or no such entry the unit
        // is blank.
        ChartUnit = ChartLines.Count > 0 && amount is { } m
            ? Loc.T($"productPer.{m}", home.ToUpperInvariant()) : "";
        HasChart = ChartLines.Count > 0;
        HistoryEmpty = entries.Count == 0 ? Loc.T("product.historyNone") : "";

        // The same search LinkPurchasesAsync runs over the same purchases, so the offered count
        // matches what the command links.
        IReadOnlyList<(Guid Purchase, int Index, string Package)> found =
            PriceHistory.Unlinked(p, all.Offers, pairs);
        LinkText = found.Count > 0 ? Loc.T("product.historyLink", found.Count.ToString(Loc.Culture)) : "";
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (T item in items) target.Add(item);
    }

    [RelayCommand] private void AddPackage() => Packages.Add(new PackageRowViewModel());

    [RelayCommand]
    private void RemovePackage(PackageRowViewModel? row)
    {
        // A package that purchases name cannot be removed; a new product has no such packages.
        if (row is null) return;
        // A package a purchase names stays.
        if (product is not null && bought.Contains((product.Id, row.Id)))
        {
            Message = Loc.T("product.packageBought");
            return;
        }
        // The offers tied to the row are copied to a list first, so the collection is not changed
        // while it is walked.
        foreach (OfferRowViewModel offer in Offers.Where(o => o.Package == row).ToList())
            Offers.Remove(offer);
        Packages.Remove(row);
    }

    [RelayCommand]
    private void AddOffer() => Offers.Add(new OfferRowViewModel
        { ShopOff = _shopOff, Package = Packages.FirstOrDefault(), Currency = home });

    [RelayCommand] private void RemoveOffer(OfferRowViewModel? row) { if (row is not null) Offers.Remove(row); }

    [RelayCommand] private void Cancel() => Unsaved.Leave();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Checks run in order; the first failure sets Message and returns before anything is
        // written.
        var title = Title.Trim();
        if (title.Length == 0) { Message = Loc.T("product.needsTitle"); return; }

        // The title must differ from every other product's, ignoring case in the current culture;
        // a new product has a null id and so is checked against all.
        if (all.Products.Any(p => p.Id != this.product?.Id
                                  && string.Equals(p.Title, title, StringComparison.CurrentCultureIgnoreCase)))
        { Message = Loc.T("product.titleTaken"); return; }

        var packages = new List<ProductPackage>();
        foreach (PackageRowViewModel row in Packages)
        {
            // One package row that cannot become a package stops the save.
            ProductPackage? package = row.AsPackage();
            if (package is null) { Message = Loc.T("product.badPackage"); return; }
            packages.Add(package);
        }
        // Reached when every package row was removed.
        if (packages.Count == 0) { Message = Loc.T("product.needsPackage"); return; }

        var offers = new List<(OfferRowViewModel Row, ProductOffer Offer)>();
        foreach (OfferRowViewModel row in Offers)
        {
            // An offer needs a company and a package still in the list.
            if (row.Company.Trim().Length == 0 || row.Package is null || !Packages.Contains(row.Package))
            { Message = Loc.T("product.badOffer"); return; }
            decimal? price = null;
            // A blank price means no price; any other text must parse, and is then rounded to
            // cents.
            if (row.PriceText.Trim().Length > 0)
            {
                if (PostingSheetViewModel.ParseAmount(row.PriceText) is not { } parsed)
                { Message = Loc.T("problem.NoAmount"); return; }
                price = Balances.RoundCents(parsed);
            }
            // A changed price is seen today; an unchanged one keeps its date.
            var seen = row.Before is not { } before ? (row.Seen ?? (price is null ? null : AppServices.Today))
                : before.Price == price ? row.Seen : AppServices.Today;
            offers.Add((row, new ProductOffer
            {
                Id = row.Before?.Id ?? Guid.Empty,
                Package = row.Package.Id,
                Company = row.Company.Trim(),
                ArticleName = row.ArticleName.Trim(),
                Price = price, Currency = Writes.Upper(row.Currency), Seen = seen
            }));
        }
        // One offer per package and company, with company compared upper-case: "Shop" and "SHOP"
        // on the same package clash.
        if (offers.GroupBy(o => (o.Offer.Package, o.Offer.Company.ToUpperInvariant()))
                .Any(g => g.Count() > 1))
        { Message = Loc.T("product.offerTwice"); return; }

        // This local shadows the field; this.product below still means the product as stored.
        var product = new Product
        {
            Id = this.product?.Id ?? Guid.Empty,
            Title = title, Group = Group.Trim(),
            Category = Category?.Id,
            AreaTitle = Writes.Blank(Area),
            Packages = packages,
            Note = Note.Trim(), Retired = Retired
        };

        await using (TrailDb db = AppServices.OpenDb())
        {
            if (AppServices.WriterFor(db) is { } writer)
            {
                Guid uid;
                // A new product gets its uid from AddAsync; a stored one is saved against its old
                // values.
                if (this.product is null)
                    uid = await writer.AddAsync("product",
                        ProductStore.ProductValues(product));
                else
                {
                    uid = this.product.Id;
                    await Writes.SaveAsync(writer, "product", uid,
                        ProductStore.ProductValues(this.product), ProductStore.ProductValues(product));
                }
                // Carries the real id so the callback below gets it.
                product = product with { Id = uid };

                // Offers leave and join when the product is saved, not as they are typed.
                var kept = offers.Where(o => o.Row.Before is not null)
                    .Select(o => o.Row.Before!.Id).ToHashSet();
                if (this.product is not null)
                    foreach (ProductOffer offer in all.Offers.Where(o => o.Product == uid && !kept.Contains(o.Id)))
                        await writer.DeleteAsync("productOffer", offer.Id);
                foreach ((OfferRowViewModel row, ProductOffer offer) in offers)
                {
                    // Each offer is written under the product's uid: stored ones against their old
                    // values, new ones added.
                    var values = ProductStore.OfferValues(offer with { Product = uid });
                    if (row.Before is { } before)
                        await Writes.SaveAsync(writer, "productOffer", before.Id,
                            ProductStore.OfferValues(before), values);
                    else
                        await writer.AddAsync("productOffer", values);
                }
            }
            else return;
        }

        // Reached only after a writer was found and every write finished.
        IsOpen = false;

        // The sheet that opened this product as a name gets the result back.
        _made?.Invoke(product, packages[0].Id);

        await saved();
    }

    [RelayCommand]
    private void Delete()
    {
        // A product any purchase names cannot be deleted; otherwise the user is asked to confirm.
        if (product is not null && bought.Any(b => b.Product == product.Id))
        {
            Message = Loc.T("product.deleteBought");
            return;
        }
        IsConfirmingDelete = true;
    }

    [RelayCommand] private void KeepProduct() => IsConfirmingDelete = false;

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        if (product is null) return;
        await using (TrailDb db = AppServices.OpenDb())
        {
            if (AppServices.WriterFor(db) is { } writer)
            {
                // Its offers are deleted before the product itself.
                foreach (ProductOffer offer in all.Offers.Where(o => o.Product == product.Id))
                    await writer.DeleteAsync("productOffer", offer.Id);
                await writer.DeleteAsync("product", product.Id);
            }
            else return;
        }
        IsOpen = false;
        await saved();
    }

    // ---- merging a product into another -----------------------------------------------------

    [RelayCommand]
    private void Merge()
    {
        // Needs a stored product and a chosen target.
        if (product is not { } from) return;
        if (MergeInto?.Value is not { } into) { Message = Loc.T("product.mergeChoose"); return; }
        // Saved first, so what is merged is what is stored.
        if (Unsaved.HasChanges) { Message = Loc.T("product.mergeSaveFirst"); return; }

        // Counts items naming this product across all purchases read now, not the number of
        // purchases.
        var times = (Purchases?.Invoke() ?? [])
            .Sum(p => p.Record.Items.Count(i => i.Product == from.Id));
        var offerCount = all.Offers.Count(o => o.Product == from.Id);
        Message = "";
        MergeAsk = Loc.T("product.mergeAsk", from.Title, into.Title,
            times.ToString(Loc.Culture), offerCount.ToString(Loc.Culture));
        IsConfirmingMerge = true;
    }

    [RelayCommand] private void KeepSeparate() => IsConfirmingMerge = false;

    [RelayCommand]
    private async Task ConfirmMergeAsync()
    {
        // Both must still be set when the confirmation is given.
        if (product is not { } from || MergeInto?.Value is not { } into) return;
        await using (TrailDb db = AppServices.OpenDb())
        {
            if (AppServices.WriterFor(db) is { } writer)
            {
                // Read again, so the merge is decided against what is stored now.
                StoredProducts loaded = await ProductStore.ProductsAsync(db);
                Product? current = loaded.Products.FirstOrDefault(p => p.Id == from.Id);
                Product? target = loaded.Products.FirstOrDefault(p => p.Id == into.Id);
                // If either product is gone, nothing is written and the confirmation is dropped.
                if (current is null || target is null)
                {
                    Message = Loc.T("product.mergeGone");
                    IsConfirmingMerge = false;
                    return;
                }

                // Products.Merge returns the target as it should be after the merge, the offers
                // moved, updated and deleted, and the Relink mapping for items.
                ProductMerge merge = Products.Merge(current, target, loaded.Offers);
                // The target is saved against its stored values.
                await Writes.SaveAsync(writer, "product",
                    target.Id, ProductStore.ProductValues(target),
                    ProductStore.ProductValues(merge.Into));

                // Moved and updated offers are saved over what they were.
                foreach (ProductOffer offer in merge.Moved.Concat(merge.Updated))
                {
                    // An offer is saved only when its stored version is found in the fresh read.
                    ProductOffer? before = loaded.Offers.FirstOrDefault(o => o.Id == offer.Id);
                    if (before is not null)
                        await Writes.SaveAsync(writer,
                            "productOffer", offer.Id,
                            ProductStore.OfferValues(before),
                            ProductStore.OfferValues(offer));
                }
                foreach (Guid gone in merge.Deleted)
                    await writer.DeleteAsync("productOffer", gone);

                // Purchases and shopping items naming the source product name the target's
                // packages instead.
                IReadOnlyList<Stored<Purchase>> stored = await Stores.PurchasesAsync(db);
                foreach (Stored<Purchase> purchase in stored)
                    if (purchase.Record.Items.Any(i => i.Product == current.Id))
                    {
                        // Every item of an affected purchase passes through Relink, and the whole
                        // list is written back; purchases without the source product are not
                        // written.
                        var items = purchase.Record.Items.Select(i =>
                        {
                            (Guid? product, var package) = merge.Relink(i.Product, i.Package, current.Id);
                            return i with { Product = product, Package = package };
                        }).ToList();
                        await writer.EditAsync("purchase", purchase.Uid,
                            new Dictionary<string, JsonElement> { ["items"] = PurchaseSheetViewModel.ItemsJson(items) });
                    }

                foreach (ShoppingItem item in (await ShoppingListStore.ShoppingListsAsync(db)).Items
                             .Where(i => i.Product == current.Id))
                {
                    (Guid? product, var package) = merge.Relink(item.Product, item.Package, current.Id);
                    // Each shopping item naming the source is saved against its old values.
                    await Writes.SaveAsync(writer, "shoppingItem", item.Id,
                        ShoppingListStore.ItemValues(item),
                        ShoppingListStore.ItemValues(item with { Product = product, Package = package }));
                }

                // The source product is deleted last, after its offers, purchase items and
                // shopping items have been moved.
                await writer.DeleteAsync("product", current.Id);
            }
            else return;
        }

        IsConfirmingMerge = false;
        IsOpen = false;
        await saved();
    }

    /// <summary>
    /// The ask text was built for the old target, so a new choice must be confirmed afresh.
    /// </summary>
    partial void OnMergeIntoChanged(Choice<Product>? value) => IsConfirmingMerge = false;
}
