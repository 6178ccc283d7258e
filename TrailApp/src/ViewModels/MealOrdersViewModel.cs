/*
 * Drives a meal orders pane: it filters and sorts the board's orders into rows, lists its
 * deliveries, and opens one order or delivery as a rendered document. Load stores the board,
 * refills the supplier and year choices and rebuilds. After that, any change to search, supplier,
 * year, sort or the undelivered flag rebuilds the rows at once. Selected holds the path of the
 * open document, and Show renders it and reloads its bills. Editing goes to two sheet view models
 * that share the changed callback; billing goes to the host through BillsOf, CanBill and the two
 * events.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Food;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

public partial class MealOrdersViewModel : ObservableObject
{
    public ObservableCollection<OrderRow> Rows { get; } = new();
    public ObservableCollection<DeliveryRow> Deliveries { get; } = new();
    public ObservableCollection<FoodChoice> Companies { get; } = new();
    public ObservableCollection<FoodChoice> Years { get; } = new();
    readonly System.Func<Task> _changed;
    /// <summary>
    /// Raised while Load refills the choices. Assigning Company and Year fires their change hooks,
    /// so without this flag Build would run mid-fill; Load calls it once afterwards.
    /// </summary>
    bool _building;
    /// <summary>
    /// Starts as an empty board, so Build and Show can run before Load without null checks on the
    /// board.
    /// </summary>
    StoredFood _food = new(FoodBoard.Empty, new Dictionary<string, System.Guid>());

    public MealOrdersViewModel(System.Func<Task> changed)
    {
        _changed = changed;
        Sheet = new OrderSheetViewModel(changed);
        Delivery = new DeliverySheetViewModel(changed);

        // Each OrderSort value gets two choices, descending first, with values like "Total:desc".
        // Build splits these values on ':'.
        var sorts = new List<FoodChoice>();
        foreach (var sort in System.Enum.GetValues<OrderSort>())
        {
            foreach (var desc in new[] { true, false })
                sorts.Add(new FoodChoice(sort + ":" + (desc ? "desc" : "asc"),
                    SortLabel(sort) + " " + (desc ? "↓" : "↑")));
        }
        Sorts = [.. sorts];
        // Setting Sort fires OnSortChanged, so the first Build runs here against the empty board,
        // with Company and Year still null.
        Sort = Sorts[0];
    }

    /// <summary>
    /// Any sort not named here, including OrderDate, gets the "ordered" label.
    /// </summary>
    static string SortLabel(OrderSort sort) => sort switch
    {
        OrderSort.DeliveryDate => Loc.T("food.orderSort.delivery"),
        OrderSort.Supplier => Loc.T("food.orderSort.supplier"),
        OrderSort.Total => Loc.T("food.orderSort.total"),
        _ => Loc.T("food.orderSort.ordered"),
    };

    /// <summary>The new/edit order sheet.</summary>
    public OrderSheetViewModel Sheet { get; }

    /// <summary>The new/edit delivery sheet.</summary>
    public DeliverySheetViewModel Delivery { get; }

    public IReadOnlyList<FoodChoice> Sorts { get; }

    [ObservableProperty] bool canEdit = true;

    /// <summary>
    /// Each filter change rebuilds the list immediately, except while Load has _building set.
    /// </summary>
    partial void OnSearchChanged(string value) => Build();
    partial void OnCompanyChanged(FoodChoice value) => Build();
    partial void OnYearChanged(FoodChoice value) => Build();
    partial void OnSortChanged(FoodChoice value) => Build();
    partial void OnUndeliveredChanged(bool value) => Build();

    [ObservableProperty] string search = "";
    /// <summary>
    /// Null until Load fills the choices; Build reads them with ?. and treats null as "" (all).
    /// </summary>
    [ObservableProperty] FoodChoice company = null!;
    [ObservableProperty] FoodChoice year = null!;
    [ObservableProperty] FoodChoice sort = null!;
    [ObservableProperty] bool undelivered;
    [ObservableProperty] string count = "";
    [ObservableProperty] string empty = "";
    [ObservableProperty] string message = "";
    [ObservableProperty] bool hasDeliveries;

    /// <summary>The order or delivery document open in the pane.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsList), nameof(ShowsDocument))]
    string? selected;

    [ObservableProperty] DocumentView? document;

    /// <summary>Whether the document is an order — and so settled on bills.</summary>
    [ObservableProperty] bool isOrder;

    /// <summary>Where the order's bills live, given its reference.</summary>
    public System.Func<string, IReadOnlyList<SettlingBill>>? BillsOf { get; set; }

    public System.Func<bool>? CanBill { get; set; }

    public event System.Action<string>? BillWanted;
    public event System.Action<SettlingBill>? BillOpened;

    /// <summary>The order's bills, laid under its document.</summary>
    public ObservableCollection<SettlingBill> SettlingBills { get; } = new();

    [ObservableProperty] bool hasBills;

    /// <summary>Whether a bill can be made for the open order.</summary>
    [ObservableProperty] bool canMakeBill;

    /// <summary>Reloads the bills under the open order.</summary>
    public void RefreshBills()
    {
        SettlingBills.Clear();
        // Bills show only for an open order, and only when the host's CanBill returns true. If
        // CanBill or BillsOf is not set, the list stays empty.
        CanMakeBill = IsOrder && Selected != null && CanBill?.Invoke() == true;
        if (CanMakeBill)
            foreach (var bill in BillsOf?.Invoke(Selected!) ?? [])
                SettlingBills.Add(bill);
        HasBills = SettlingBills.Count > 0;
    }

    [RelayCommand]
    void MakeBill()
    {
        // The same conditions as CanMakeBill, checked again when the command runs; the host gets
        // the order's path.
        if (IsOrder && Selected is { } reference && CanBill?.Invoke() == true)
            BillWanted?.Invoke(reference);
    }

    [RelayCommand]
    void OpenBill(SettlingBill bill)
    {
        if (bill != null) BillOpened?.Invoke(bill);
    }

    /// <summary>The list or the open document.</summary>
    public bool ShowsList => Selected == null;
    public bool ShowsDocument => Selected != null;

    /// <summary>Shows the board.</summary>
    public void Load(StoredFood food, bool canEdit)
    {
        _food = food;
        CanEdit = canEdit;
        _building = true;
        // Keeps the current choices' values so they survive the refill. A supplier or year that no
        // longer exists falls back to the first entry, which means all.
        var company = Company?.Value ?? "";
        var year = Year?.Value ?? "";
        // The "" entry comes first. It is followed by company titles with nulls dropped,
        // deduplicated without regard to case (the first spelling wins) and sorted by the current
        // culture.
        Fill(Companies, new[] { new FoodChoice("", Loc.T("food.allSuppliers")) }
            .Concat(food.Board.Orders
                .Select(o => o.CompanyTitle).OfType<string>()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase)
                .Select(c => new FoodChoice(c, c))));
        Fill(Years, new[] { new FoodChoice("", Loc.T("food.allYears")) }
            .Concat(FoodOrders.Years(food.Board).Select(y => new FoodChoice(y, y))));
        Company = Companies.FirstOrDefault(c => c.Value == company) ?? Companies[0];
        Year = Years.FirstOrDefault(y => y.Value == year) ?? Years[0];
        _building = false;
        Build();
        // Re-renders the open document against the new board, and closes it if its path is gone.
        if (Selected is { } path && !Show(path)) Selected = null;
    }

    void Build()
    {
        if (_building) return;
        // Falls back to "OrderDate:desc" when no sort is set. An unparsable sort name falls back
        // to OrderDate, and only "desc" counts as descending.
        var parts = (Sort?.Value ?? "OrderDate:desc").Split(':');
        var filter = new OrderFilter(
            Search,
            Company?.Value ?? "",
            Year?.Value ?? "",
            Undelivered,
            System.Enum.TryParse<OrderSort>(parts[0], out var s) ? s : OrderSort.OrderDate,
            parts[1] == "desc");
        var orders = FoodOrders.List(_food!.Board, filter);
        Rows.Clear();
        foreach (var order in orders) Rows.Add(RowOf(order));
        // Shows the matching count against the board total, for example 3 of 12.
        Count = Loc.T("food.orderCount", orders.Count, _food.Board.Orders.Count);
        // Tells an empty board apart from a filter that matches nothing; the message is blank when
        // rows exist.
        Empty = _food!.Board.Orders.Count == 0 ? Loc.T("food.noOrders")
            : orders.Count == 0 ? Loc.T("food.noneMatch") : "";
        Deliveries.Clear();
        // Deliveries ignore the filter. Each row is titled by its delivery date, or by its title
        // when there is no date, and is followed by a summed portion count and the orders it
        // covers.
        foreach (var delivery in _food.Board.Deliveries)
            Deliveries.Add(new DeliveryRow(delivery,
                delivery.DeliveryDate is { } d ? Formats.Date(d) : delivery.Title,
                string.Join(" · ", new[]
                {
                    Loc.T("food.portions", FoodViewModel.Figure(delivery.Items.Sum(i => i.Quantity))),
                    string.Join(", ", delivery.OrderTitles.Select(t =>
                    {
                        // Shows an order as "#" plus its number when an order with that title has
                        // one; otherwise it shows the raw title.
                        var number = _food.Board.Orders.FirstOrDefault(o => o.Title == t)?.Number;
                        return number == null ? t : "#" + number;
                    })),
                }.Where(s => s.Length > 0))));
        HasDeliveries = Deliveries.Count > 0;
    }

    OrderRow RowOf(MealOrder o)
    {
        // The ordered and expected dates are each optional; both, one or neither may appear,
        // joined by " · ".
        var when = new List<string>();
        if (o.OrderDate is { } ordered) when.Add(Loc.T("money.ordered", Formats.Date(ordered)));
        if (o.DeliveryDate is { } expected) when.Add(Loc.T("food.expectedOn", Formats.Date(expected)));
        var delivered = FoodOrders.IsDelivered(_food!.Board, o);
        // The row uses the company title or else the order title, "#number" or "", the dates, and
        // the total in the order's currency or "" when there is no total. It also gets one line
        // per person listing their meal titles, and the delivered flag.
        return new OrderRow(
            o,
            o.CompanyTitle ?? o.Title,
            o.Number is { Length: > 0 } n ? "#" + n : "",
            string.Join(" · ", when),
            FoodBoard.Total(o) is { } t ? Formats.Money(t, o.PriceCurrency) : "",
            string.Join("\n", o.Selections.Select(s =>
                s.PersonTitle + ": " + string.Join(", ", s.Lines.Select(l => l.MealTitle)))),
            delivered);
    }

    /// <summary>The order document's words, in the app's language.</summary>
    public static FoodDocumentWords Words => new()
    {
        Invoice = Loc.T("food.doc.invoice"),
        DeliveryNote = Loc.T("food.doc.deliveryNote"),
        Ordered = Loc.T("food.doc.ordered"),
        Expected = Loc.T("food.doc.expected"),
        Arrived = Loc.T("food.doc.arrived"),
        Discount = Loc.T("food.doc.discount"),
        Shipping = Loc.T("food.doc.shipping"),
        Vat = Loc.T("food.doc.vat"),
        Dish = Loc.T("food.doc.dish"),
        Quantity = Loc.T("food.doc.quantity"),
        UnitPrice = Loc.T("food.doc.unitPrice"),
        LineTotal = Loc.T("food.doc.lineTotal"),
        Total = Loc.T("food.doc.total"),
        Portions = Loc.T("food.doc.portions"),
        WhoOrdered = Loc.T("food.doc.whoOrdered"),
        SettledOrders = Loc.T("food.doc.settled"),
        Unknown = Loc.T("food.doc.unknown"),
        Money = m => m.ToString("N2", Loc.Culture),
        Count = n => FoodViewModel.Figure(n),
        Date = Formats.Date,
    };

    /// <summary>Opens an order or a delivery document.</summary>
    public bool Show(string path)
    {
        // Clears any earlier print message. Orders are searched before deliveries, so a path
        // matching both opens as an order.
        Message = "";
        var order = _food!.Board.Orders.FirstOrDefault(o => o.Path == path);
        if (order != null)
        {
            Selected = path;
            IsOrder = true;
            Document = new DocumentView(FoodDocuments.Invoice(order, Words));
            RefreshBills();
            return true;
        }
        var delivery = _food.Board.Deliveries.FirstOrDefault(d => d.Path == path);
        if (delivery != null)
        {
            Selected = path;
            IsOrder = false;
            Document = new DocumentView(FoodDocuments.DeliveryNote(_food.Board, delivery, Words));
            RefreshBills();
            return true;
        }
        // Nothing matches: Selected, Document and the bills stay as they were, and Load reacts by
        // clearing Selected.
        return false;
    }

    [RelayCommand]
    void OpenOrder(OrderRow row)
    {
        if (row != null) Show(row.Order.Path);
    }

    [RelayCommand]
    void OpenDelivery(DeliveryRow row)
    {
        if (row != null) Show(row.Delivery.Path);
    }

    [RelayCommand]
    void CloseDocument() => Selected = null;

    [RelayCommand]
    async Task NewOrder()
    {
        if (CanEdit)
            await Sheet.OpenAsync(_food!, null);
    }

    [RelayCommand]
    async Task Edit()
    {
        // Opens the order sheet or the delivery sheet, depending on which the open path names. It
        // does nothing when neither matches or edits are off.
        if (!CanEdit || Selected is not { } path) return;
        var order = _food!.Board.Orders.FirstOrDefault(o => o.Path == path);
        if (order != null)
        {
            await Sheet.OpenAsync(_food, order);
            return;
        }
        var delivery = _food.Board.Deliveries.FirstOrDefault(d => d.Path == path);
        if (delivery != null)
            Delivery.Open(_food, delivery, null);
    }

    [RelayCommand]
    void RecordDelivery()
    {
        if (!CanEdit) return;
        // Prefills the delivery with the open order. With a delivery or the list showing, the
        // sheet opens with no order.
        var order = Selected is { } path
            ? _food!.Board.Orders.FirstOrDefault(o => o.Path == path) : null;
        Delivery.Open(_food!, null, order);
    }

    [RelayCommand]
    void RecordDeliveryFor(OrderRow row)
    {
        if (CanEdit && row != null)
            Delivery.Open(_food!, null, row.Order);
    }

    [RelayCommand]
    async Task Print()
    {
        // Captured once so the render and the save use the same document even if the selection
        // changes during the awaits.
        var document = Document;
        if (document == null) return;
        var picker = AppServices.Picker;
        if (picker == null) return;
        // The file name is the title plus the document's reference, or else the title plus the
        // path's last segment with ".md" removed, for example "Invoice 2024-05".
        var name = document.Model.Reference is { } reference
            ? document.Title + " " + reference
            : document.Title + " " + Selected?.Split('/').Last().Replace(".md", "");
        // The PDF is rendered on a worker thread so the pane stays responsive.
        var bytes = await Task.Run(() =>
            Trail.Print.Sheets.InvoicePdf.Pdf(document.Model,
                SheetFrames.Info(name, headerFromSecond: true)));
        try
        {
            // '#' becomes a space in the file name. A null result means the user cancelled, so no
            // message is set.
            var saved = await picker.SaveFileAsync(document.Model.DocumentLabel,
                name.Replace('#', ' ').Trim() + ".pdf", bytes, SaveKind.Pdf);
            if (saved != null) Message = Loc.T("print.saved", saved);
        }
        catch (IOException e) { Message = Loc.T("print.failed", e.Message); }
        catch (UnauthorizedAccessException e) { Message = Loc.T("print.failed", e.Message); }
    }

    /// <summary>
    /// Clears and re-adds item by item rather than replacing the collection, so bound views keep
    /// the same instance and see each change.
    /// </summary>
    static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items) target.Add(item);
    }
}
