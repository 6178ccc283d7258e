using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Engine.Money;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// The editing sheet for one product: its title,
/// what a package of it holds, and where it is sold. The sheet is shared –
/// creating a product and correcting one is the same form, told apart by
/// <see cref="IsNew"/>. The store arrives with Open: the form holds copies,
/// and Save writes what differs from them.
/// </summary>
public partial class ProductSheetViewModel : EditSheet
{
    [ObservableProperty]
    public partial bool IsNew { get; set; } = true;

    [ObservableProperty]
    public partial string Title { get; set; } = "";

    /// <summary>
    /// The group the product is tidied under. Empty when
    /// none is chosen.
    /// </summary>
    [ObservableProperty]
    public partial string Group { get; set; } = "";

    /// <summary>
    /// The group names already in use, offered in the editor.
    /// </summary>
    [NotAnEdit]
    public ObservableCollection<string> Groups { get; } = [];

    /// <summary>
    /// The names already used in the books, offered as suggestions while
    /// typing.
    /// </summary>
    [NotAnEdit]
    public ObservableCollection<string> Names { get; } = [];

    /// <summary>
    /// The areas already used, offered in the editor's area combo.
    /// </summary>
    [NotAnEdit]
    public ObservableCollection<string> Areas { get; } = [];

    /// <summary>
    /// What the product is a kind of – the same choices the books'
    /// categories are.
    /// </summary>
    [NotAnEdit]
    public ObservableCollection<CategoryChoice> CategoryChoices { get; } = [];

    /// <summary>
    /// One chosen kind of purchase: the tagged
    /// category's entry, or the holding one on a product tagged with a
    /// category since retired. Null when the product is untagged.
    /// </summary>
    [ObservableProperty]
    public partial CategoryChoice? Category { get; set; }

    /// <summary>
    /// What the product is filed by.
    /// </summary>
    [ObservableProperty]
    public partial string Area { get; set; } = "";

    /// <summary>
    /// A free comment on the product.
    /// </summary>
    [ObservableProperty]
    public partial string Note { get; set; } = "";

    /// <summary>
    /// Taken off the counter: the product stays stored with everything
    /// ever bought of it.
    /// </summary>
    [ObservableProperty]
    public partial bool Retired { get; set; }

    /// <summary>
    /// What one package of the product holds.
    /// </summary>
    public ObservableCollection<PackageRowViewModel> Packages { get; } = [];

    /// <summary>
    /// Where the product can be bought.
    /// </summary>
    public ObservableCollection<OfferRowViewModel> Offers { get; } = [];

    [ObservableProperty]
    [NotAnEdit]
    public partial bool IsConfirmingDelete { get; set; }

    [ObservableProperty]
    public partial string Message { get; set; } = "";

    /// <summary>
    /// <paramref name="saved"/> runs after each change has been written.
    /// </summary>
    public ProductSheetViewModel(Func<Task> saved) => _saved = saved;

    private Func<Task> _saved;

    /// <summary>
    /// How many lines of the history table show before "Show all".
    /// </summary>
    public const int HistoryShown = 12;

    /// <summary>
    /// The sheet's price-history table – the first lines and every doubtful
    /// one, all of them behind "Show all".
    /// </summary>
    [NotAnEdit]
    public ObservableCollection<PriceEntryRow> History { get; } = [];

    /// <summary>
    /// One line per year of the price history: purchases, packages and
    /// what was spent.
    /// </summary>
    [NotAnEdit]
    public ObservableCollection<string> Years { get; } = [];

    /// <summary>
    /// The price-history chart's lines, or empty when there is less of a
    /// per-unit history than two graph points.
    /// </summary>
    [NotAnEdit]
    public ObservableCollection<PriceChartLine> ChartLines { get; } = [];

    /// <summary>
    /// The chart's per-company legend.
    /// </summary>
    [NotAnEdit]
    public ObservableCollection<LegendItem> ChartLegend { get; } = [];

    /// <summary>
    /// The unit the chart's figures are per – "€/g", "€/dl", ….
    /// Empty without a chart.
    /// </summary>
    [ObservableProperty]
    [NotAnEdit]
    public partial string ChartUnit { get; set; } = "";

    /// <summary>
    /// Whether there is a price curve to show.
    /// </summary>
    [ObservableProperty]
    [NotAnEdit]
    public partial bool HasChart { get; set; }

    /// <summary>
    /// What the table shows when it shows nothing. Empty when there are
    /// lines or the product is new.
    /// </summary>
    [ObservableProperty]
    [NotAnEdit]
    public partial string HistoryEmpty { get; set; } = "";

    /// <summary>
    /// The link's caption when purchases can be linked: the
    /// count of them. Empty when there is nothing to link or the
    /// product is new.
    /// </summary>
    [ObservableProperty]
    [NotAnEdit]
    public partial string LinkText { get; set; } = "";

    /// <summary>
    /// What the history part of the sheet has to say – a linking done, or
    /// a purchase that cannot be opened yet.
    /// </summary>
    [ObservableProperty]
    [NotAnEdit]
    public partial string HistoryMessage { get; set; } = "";

    /// <summary>
    /// Behind "Show all" – how many lines there are when not all show.
    /// </summary>
    [ObservableProperty]
    [NotAnEdit]
    public partial string HistoryMoreText { get; set; } = "";

    private IReadOnlyList<PriceEntryRow> _historyRows = [];
    private IReadOnlyList<Stored<Purchase>> _purchases = [];

    /// <summary>
    /// Opens a purchase the history line came from. The
    /// sheet is closed before it is called.
    /// </summary>
    [NotAnEdit]
    public Action<Stored<Purchase>>? OpenPurchase { get; init; }

    /// <summary>
    /// The purchases the product's price history is read from. Not asked
    /// for a brand-new product.
    /// </summary>
    [NotAnEdit]
    public Func<IReadOnlyList<Stored<Purchase>>>? Purchases { get; init; }

    private Product? _product;
    private StoredProducts _all = StoredProducts.Empty;
    private IReadOnlySet<(Guid Product, string Package)> _bought =
        new HashSet<(Guid, string)>();
    private string _home = "CHF";
    private Func<string, decimal?>? _shopOff;

    private Action<Product, string>? _made;

    /// <summary>
    /// Opens the sheet over <paramref name="product"/>, or over an empty
    /// form when it is null. Every offer is told
    /// what the shops take off.
    /// </summary>
    public void Open(Product? product, StoredProducts all, MoneyContext context,
        IReadOnlySet<(Guid Product, string Package)> bought)
    {
        _product = product;
        _all = all;
        _bought = bought;
        _home = context.Home;
        _shopOff = context.ShopOff;

        // A sheet reused after OpenFromItem must not hand a later product back to that caller.
        _made = null;
        IsNew = product is null;

        // Groups are offered once each regardless of case, and the empty group is left out.
        Replace(Groups, all.Products.Select(p => p.Group).Where(g => g.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .Order(StringComparer.CurrentCultureIgnoreCase));
        Replace(Names, context.Names);
        Replace(Areas, context.Areas);

        Replace(CategoryChoices, context.Categories);

        Title = product?.Title ?? "";
        Group = product?.Group ?? "";
        // Chosen among the visible ones, or it shows and saves nothing
        // but an entry already gone from the field.
        var id = product?.Category;
        // A product tagged with a category no longer among the choices gets a holding entry built
        // from the id alone, so saving writes the same id back instead of clearing the tag.
        Category = id is null ? null : CategoryChoices.FirstOrDefault(c => c.Id == id)
            ?? new CategoryChoice(id);
        Area = product?.AreaTitle ?? "";
        Note = product?.Note ?? "";
        Retired = product?.Retired ?? false;

        Packages.Clear();
        foreach (var package in product?.Packages ?? [])
            Packages.Add(PackageRowViewModel.Of(package));
        // The form always starts with at least one package row, so an offer has a package to point
        // at.
        if (Packages.Count == 0)
            Packages.Add(new PackageRowViewModel());

        Offers.Clear();
        if (product is not null)
            foreach (var offer in all.Offers.Where(o => o.Product == product.Id))
                Offers.Add(new OfferRowViewModel
                {
                    ShopOff = _shopOff,
                    Before = offer,
                    Company = offer.Company,
                    Package = Packages.FirstOrDefault(p => p.Id == offer.Package),
                    ArticleName = offer.ArticleName,
                    PriceText = Writes.Figure(offer.Price),
                    Currency = offer.Currency ?? _home,
                    Seen = offer.Seen,
                    SeenText = offer.Seen is null ? ""
                        : TrailApp.Localization.Loc.T("product.seen",
                            TrailApp.Localization.Formats.Date(offer.Seen)),
                });

        Message = "";
        IsConfirmingDelete = false;
        // A new product has no history, so the purchases are not asked for.
        _purchases = product is null ? [] : Purchases?.Invoke() ?? [];
        FillHistory();
        IsOpen = true;
    }

    /// <summary>
    /// Fills the price-history table from the purchases:
    /// the rows themselves, the yearly lines, the
    /// chart's lines beside them, and the link for
    /// purchases that could have been this product.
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

        var product = _product;
        if (product is null)
        {
            HistoryEmpty = LinkText = ChartUnit = "";
            HasChart = false;
            return;
        }

        var bought = _purchases
            .Select(p => (p.Uid, p.Record))
            .ToList();
        var rows = PriceHistory.Of(product, bought, _home);
        _historyRows = [.. rows.Select(PriceEntryRow.Of)];
        ShowHistory(all: false);

        foreach (var year in PriceHistory.Years(rows, _home))
            Years.Add(TrailApp.Localization.Loc.T(
                "product.historyYear",
                year.Year.ToString(CultureInfo.InvariantCulture),
                year.Purchases.ToString(Loc.Culture),
                year.Packages.ToString(Loc.Culture),
                Formats.Money(year.Spent, _home)));

        var series = PriceHistory.Series(rows, _home);
        for (var i = 0; i < series.Count; i++)
        {
            // Colours repeat once there are more sellers than colours; with 8 colours the ninth
            // seller takes the first one.
            var color = Trail.Engine.Business.BusinessLists.Colors[
                i % Trail.Engine.Business.BusinessLists.Colors.Count];
            ChartLines.Add(new PriceChartLine(color,
                [.. series[i].Points
                    .Select(p => (Date: DateOnly.ParseExact(p.Day, "yyyy-MM-dd",
                        CultureInfo.InvariantCulture), Y: (double)p.Per))]));
            ChartLegend.Add(new LegendItem(
                series[i].Company.Length > 0
                    ? series[i].Company
                    : TrailApp.Localization.Loc.T("product.historyNoSeller"),
                color));
        }

        // Fewer than two points give nothing to draw.
        if (ChartLines.Sum(l => l.Points.Count) < 2)
        {
            ChartLines.Clear();
            ChartLegend.Clear();
        }

        // The unit is read from the first row in the home currency with a per-unit price and a
        // day, the rows the chart is drawn from.
        var first = rows.FirstOrDefault(r => r.PerUnit.HasValue
            && r.Currency == _home.ToUpperInvariant() && r.Day is not null);
        // With no lines or no such row, or no measure for it, the unit stays empty.
        ChartUnit = ChartLines.Count > 0 && first is not null
                    && PriceHistory.MeasureOf(first) is { } measure
            ? TrailApp.Localization.Loc.T($"productPer.{measure}",
                _home.ToUpperInvariant())
            : "";
        HasChart = ChartLines.Count > 0;

        HistoryEmpty = rows.Count == 0
            ? TrailApp.Localization.Loc.T("product.historyNone") : "";

        var unlinked = PriceHistory.Unlinked(product, _all.Offers, bought);
        LinkText = unlinked.Count > 0
            ? TrailApp.Localization.Loc.T("product.historyLink",
                unlinked.Count.ToString(Loc.Culture))
            : "";
    }

    private void ShowHistory(bool all)
    {
        History.Clear();
        for (var i = 0; i < _historyRows.Count; i++)
            if (all || i < HistoryShown || _historyRows[i].IsDoubtful)
                History.Add(_historyRows[i]);
        // The "Show all" caption appears only while some rows are hidden, and it carries the full
        // count.
        HistoryMoreText = History.Count < _historyRows.Count
            ? TrailApp.Localization.Loc.T("product.historyAll",
                _historyRows.Count.ToString(Loc.Culture))
            : "";
    }

    [RelayCommand]
    private void ShowAllHistory() => ShowHistory(all: true);

    [RelayCommand]
    private void OpenHistoryPurchase(PriceEntryRow? row)
    {
        // A row whose purchase is not among those read, or a sheet with no opener, does nothing.
        if (row is null || _purchases.FirstOrDefault(p => p.Uid == row.Entry.Purchase)
                is not { } purchase || OpenPurchase is null)
            return;
        // Opening another sheet closes this one, so unsaved edits would be lost; the user is asked
        // to save first instead.
        if (Unsaved.HasChanges)
        {
            // What is in the form is not saved and the purchase sheet
            // is to be opened.
            HistoryMessage = TrailApp.Localization.Loc.T("product.historySaveFirst");
            return;
        }
        // The sheet is closed before the purchase sheet opens, as OpenPurchase expects.
        IsOpen = false;
        OpenPurchase(purchase);
    }

    /// <summary>
    /// Writes the product of every purchase that could be ours into its
    /// package-product column. Purchases stay the
    /// record; the column is derived enrichment.
    /// </summary>
    [RelayCommand]
    private async Task LinkPurchasesAsync()
    {
        if (_product is not { } product)
            return;
        var found = PriceHistory.Unlinked(product, _all.Offers,
            _purchases.Select(p => (p.Uid, p.Record)));
        if (found.Count == 0)
            return;

        var changed = new List<Stored<Purchase>>();
        await using (var db = AppServices.OpenDb())
        {
            // Without a writer nothing is written and the sheet stays as it was.
            if (AppServices.WriterFor(db) is not { } writer)
                return;
            // One edit per purchase: all its lines linked here are set in one copy of its items,
            // so two links into one purchase do not overwrite each other.
            foreach (var group in found.GroupBy(f => f.Purchase))
            {
                var purchase = _purchases.First(p => p.Uid == group.Key);
                var items = purchase.Record.Items.ToList();
                foreach (var link in group)
                    items[link.Line] = items[link.Line] with
                    {
                        Product = product.Id, Package = link.Package,
                    };

                await writer.EditAsync("purchase", purchase.Uid,
                    new Dictionary<string, JsonElement>
                    {
                        ["items"] = PurchaseSheetViewModel.ItemsJson(items),
                    });
                changed.Add(purchase with { Record = purchase.Record with { Items = items } });
            }
        }

        // Changed purchases replace their old copies by uid, so the history refill below sees the
        // links just written without reading the store again.
        _purchases = [.. _purchases.Select(p =>
            changed.FirstOrDefault(c => c.Uid == p.Uid) ?? p)];
        FillHistory();
        HistoryMessage = TrailApp.Localization.Loc.T(
            "product.historyLinked", found.Count.ToString(Loc.Culture));
        // The correction in the journal.
        await _saved();
    }

    /// <summary>
    /// Opens a new product under construction from an expense line's name
    /// and price, with its first offer already filled –
    /// the seller known, the price and the day of the purchase – and
    /// <paramref name="made"/> to give the new product back once saved.
    /// </summary>
    public void OpenFromItem(string name, decimal? price, string? company,
        string? currency, string? day, CategoryChoice? category, string area,
        StoredProducts all, MoneyContext context,
        IReadOnlySet<(Guid Product, string Package)> bought,
        Action<Product, string> made, ProductBasis? weighed = null)
    {
        Open(null, all, context, bought);
        _made = made;
        // A weighed item's name carries its size, so only the name part is kept as the title; the
        // size goes into the first package instead.
        Title = weighed is null ? name.Trim() : Products.FromName(name).Name;
        if (weighed is { } w)
        {
            Packages[0].CountText = "1";
            Packages[0].SizeText = w.Size.ToString("0.###",
                System.Globalization.CultureInfo.InvariantCulture);
            // First throws when the weighed unit is not among the known units.
            Packages[0].Unit = ProductWords.Units.First(u => u.Value == w.Unit);
        }
        Category = category;
        Area = area;

        // An offer is added only when a seller is known.
        if (company is not null && company.Trim().Length > 0)
            Offers.Add(new OfferRowViewModel
            {
                ShopOff = _shopOff,
                Company = company.Trim(),
                Package = Packages[0],
                ArticleName = name.Trim(),
                PriceText = Writes.Figure(price),
                Currency = currency ?? context.Home,
                Seen = day,
                SeenText = day is null ? ""
                    : TrailApp.Localization.Loc.T("product.seen",
                        TrailApp.Localization.Formats.Date(day)),
            });

        // The filled-in fields become the starting point, so a form that is only closed counts as
        // having no unsaved changes.
        Settled();
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

    [RelayCommand]
    private void AddPackage() => Packages.Add(new PackageRowViewModel());

    /// <summary>
    /// A package goes; the offers of it go with it –
    /// declined while the products in it have been bought, for their value
    /// must stay traceable.
    /// </summary>
    [RelayCommand]
    private void RemovePackage(PackageRowViewModel? row)
    {
        if (row is null)
            return;
        // Only packages of a stored product can have been bought; a new product's packages may
        // always go.
        if (_product is { } product && _bought.Contains((product.Id, row.Id)))
        {
            // A decline is not an edit: nothing happened, so no mark.
            Message = TrailApp.Localization.Loc.T("product.packageBought");
            return;
        }

        // The offers are copied to a list first, because removing from a collection while
        // enumerating it throws.
        foreach (var offer in Offers.Where(o => o.Package == row).ToList())
            Offers.Remove(offer);
        Packages.Remove(row);
    }

    [RelayCommand]
    private void AddOffer() =>
        Offers.Add(new OfferRowViewModel
        {
            ShopOff = _shopOff,
            Package = Packages.FirstOrDefault(),
            Currency = _home,
        });

    [RelayCommand]
    private void RemoveOffer(OfferRowViewModel? row)
    {
        if (row is not null)
            Offers.Remove(row);
    }

    [RelayCommand]
    private void Cancel() => Unsaved.Leave();

    [RelayCommand]
    private async Task SaveAsync()
    {
        var title = Title.Trim();
        if (title.Length == 0)
        {
            Message = TrailApp.Localization.Loc.T("product.needsTitle");
            return;
        }
        // Titles must be unique regardless of case; the product being edited is left out, so
        // keeping its own title passes.
        if (_all.Products.Any(p => p.Id != _product?.Id
            && string.Equals(p.Title, title, StringComparison.CurrentCultureIgnoreCase)))
        {
            Message = TrailApp.Localization.Loc.T("product.titleTaken");
            return;
        }

        var packages = new List<ProductPackage>();
        // The first package that cannot be read stops the save, and nothing is written.
        foreach (var row in Packages)
        {
            if (row.AsPackage() is not { } package)
            {
                Message = TrailApp.Localization.Loc.T("product.badPackage");
                return;
            }
            packages.Add(package);
        }
        if (packages.Count == 0)
        {
            Message = TrailApp.Localization.Loc.T("product.needsPackage");
            return;
        }

        var offers = new List<(OfferRowViewModel Row, ProductOffer Offer)>();
        foreach (var row in Offers)
        {
            // An offer needs a seller and one of the packages still on the form.
            if (row.Company.Trim().Length == 0 || row.Package is null
                || !Packages.Contains(row.Package))
            {
                Message = TrailApp.Localization.Loc.T("product.badOffer");
                return;
            }
            decimal? price = null;
            // An empty price means none is known; a typed price that cannot be read stops the
            // save.
            if (row.PriceText.Trim().Length > 0)
            {
                if (PostingSheetViewModel.ParseAmount(row.PriceText) is not { } typed)
                {
                    Message = TrailApp.Localization.Loc.T("problem.NoAmount");
                    return;
                }
                // Prices are stored rounded to cents.
                price = Balances.RoundCents(typed);
            }
            var before = row.Before;
            var seen = before is null
                ? row.Seen ?? (price is null ? null : AppServices.Today)
                : before.Price == price ? row.Seen : AppServices.Today;
            offers.Add((row, new ProductOffer
            {
                Id = row.Before?.Id ?? Guid.Empty,
                Package = row.Package!.Id,
                Company = row.Company.Trim(),
                ArticleName = row.ArticleName.Trim(),
                Price = price,
                Currency = Writes.Upper(row.Currency),
                Seen = seen,
            }));
        }
        // A price per package and seller has one figure.
        if (offers.GroupBy(o => (o.Offer.Package, o.Offer.Company.ToUpperInvariant()))
            .Any(g => g.Count() > 1))
        {
            Message = TrailApp.Localization.Loc.T("product.offerTwice");
            return;
        }

        var product = new Product
        {
            Id = _product?.Id ?? Guid.Empty,
            Title = title,
            Group = Group.Trim(),
            Category = Category?.Id,
            AreaTitle = Writes.Blank(Area),
            Packages = packages,
            Note = Note.Trim(),
            Retired = Retired,
        };
        await using (var db = AppServices.OpenDb())
        {
            if (AppServices.WriterFor(db) is not { } writer)
                return;

            // Only a new product is added first, to learn its id; a stored product keeps its id
            // and is written by difference from the copy taken at Open, so unchanged fields are
            // not written.
            var uid = _product is null
                ? await writer.AddAsync("product", ProductStore.ProductValues(product))
                : _product.Id;

            if (_product is { } before)
                await Writes.SaveAsync(writer, "product", uid,
                    ProductStore.ProductValues(before), ProductStore.ProductValues(product));
            product = product with { Id = uid };

            // Stored offers whose row is gone from the form are deleted; the set holds the ids of
            // every stored offer still present.
            var kept = offers.Where(o => o.Row.Before is not null)
                .Select(o => o.Row.Before!.Id).ToHashSet();
            // A new product has no stored offers, so there is nothing to delete.
            if (_product is not null)
                foreach (var offer in _all.Offers.Where(o => o.Product == uid && !kept.Contains(o.Id)))
                    await writer.DeleteAsync("productOffer", offer.Id);
            // Every offer is written against the final product id, since a new product's id is
            // only known after its add.
            foreach (var (row, offer) in offers)
            {
                var values = ProductStore.OfferValues(offer with { Product = uid });
                if (row.Before is { } was)
                    await Writes.SaveAsync(writer, "productOffer", was.Id,
                        ProductStore.OfferValues(was), values);
                else
                    await writer.AddAsync("productOffer", values);
            }
        }

        IsOpen = false;
        // The first package's id goes back to the caller, which is the package an offer made by
        // OpenFromItem points at.
        _made?.Invoke(product, packages[0].Id);
        // The correction in the journal.
        await _saved();
    }

    [RelayCommand]
    private void Delete()
    {
        // What a package is bought under stays whole: erasing it would
        // change the value of the books behind it.
        if (_product is { } product && _bought.Any(b => b.Product == product.Id))
        {
            Message = TrailApp.Localization.Loc.T("product.deleteBought");
            return;
        }
        IsConfirmingDelete = true;
    }

    [RelayCommand]
    private void KeepProduct() => IsConfirmingDelete = false;

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        if (_product is not { } product)
            return;
        await using (var db = AppServices.OpenDb())
        {
            if (AppServices.WriterFor(db) is not { } writer)
                return;
            // Offers go before the product, so none is left pointing at a deleted product.
            foreach (var offer in _all.Offers.Where(o => o.Product == product.Id))
                await writer.DeleteAsync("productOffer", offer.Id);
            await writer.DeleteAsync("product", product.Id);
        }
        IsOpen = false;
        // The correction in the journal.
        await _saved();
    }
}
