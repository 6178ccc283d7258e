using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Trail.Data;
using Trail.Engine.Food;
using Trail.Engine.People;
using Trail.Engine.Seed;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// The sheet where a meal order is written: the people, the dishes each of them ordered and
/// the price of each dish.  The total, the shipping and the discount go with the order.
/// </summary>
public partial class OrderSheetViewModel : EditSheet
{
    private readonly Func<Task> _saved;
    private StoredFood _food = new(FoodBoard.Empty, new Dictionary<string, Guid>());
    private MealOrder? _before;

    // While the sheet is being filled the fields are written, too; that is not typing.
    // What was typed by hand stays.
    private bool _applying;
    private readonly HashSet<string> _typed = [];

    public OrderSheetViewModel(Func<Task> saved) => _saved = saved;

    /// <summary>The suppliers and the meals; for the pick-lists.</summary>
    public ObservableCollection<string> Suppliers { get; } = [];
    public ObservableCollection<string> MealTitles { get; } = [];
    public ObservableCollection<string> OtherPeople { get; } = [];

    public ObservableCollection<OrderPersonRow> People { get; } = [];
    public ObservableCollection<OrderCostRow> Costs { get; } = [];

    [ObservableProperty] private bool _isNew;
    [ObservableProperty] private string _heading = "";
    [ObservableProperty] private string _message = "";

    [ObservableProperty]
    private string? _supplier;

    [ObservableProperty] private string _number = "";
    [ObservableProperty] private DateTime? _orderDate;

    [ObservableProperty]
    private DateTime? _deliveryDate;

    [ObservableProperty]
    private string? _currency = "";

    [ObservableProperty]
    private string? _discount = "";

    [ObservableProperty]
    private string? _shipping = "";

    [ObservableProperty] private string? _vatRate = "";
    [ObservableProperty] private string _vatAmount = "";
    [ObservableProperty] private string _total = "";

    // When the lines carry prices, the total is their sum and is not typed.
    [ObservableProperty] private bool _totalLocked;

    /// <summary>A person picked from the other contacts is added to the table.</summary>
    [ObservableProperty] private string? _addPerson;

    [ObservableProperty]
    private bool _hasCosts;

    /// <summary>Called by the view with the title of the meal typed beside a person.</summary>
    public void AddDish(OrderPersonRow person, string typed)
    {
        Meal? meal = _food.Board.MealTitled(typed.Trim());
        if (meal is null)
        {
            Message = typed.Trim().Length is 0 ? "" : Loc.T("food.noSuchMeal", typed.Trim());
            return;
        }

        Message = "";
        person.Dishes.Add(new OrderDishRow(person, meal.Title));
        person.Adding = "";

        if (!Costs.Any(c => string.Equals(c.Meal, meal.Title, StringComparison.OrdinalIgnoreCase)))
        {
            // The price taken from the meal is written while filling, so it does not rerun the
            // totals before the portions are counted.
            _applying = true;
            Costs.Add(new OrderCostRow(this, meal.Title) { Price = Text(meal.Price) });
            _applying = false;
        }

        CountPortions();

        // The dishes change the terms of a new order.
        ApplyTerms();
    }

    [RelayCommand]
    private void RemoveDish(OrderDishRow dish)
    {
        if (dish is null) return;

        dish.Person.Dishes.Remove(dish);

        // The cost row goes only when no person has that meal left; it is looked up with First, so
        // a dish whose meal has a cost row is assumed.
        if (!People.Any(p => p.Dishes.Any(d => string.Equals(d.Meal, dish.Meal, StringComparison.OrdinalIgnoreCase))))
            Costs.Remove(Costs.First(c => string.Equals(c.Meal, dish.Meal, StringComparison.OrdinalIgnoreCase)));

        CountPortions();
        ApplyTerms();
    }

    /// <summary>The quantity the saved order had for this person's meal; 1 if it had none.</summary>
    private decimal QuantityOf(string person, string meal)
    {
        OrderLine? line = _before?.Selections
            .FirstOrDefault(s => string.Equals(s.PersonTitle, person, StringComparison.OrdinalIgnoreCase))?
            .Lines
            .FirstOrDefault(l => string.Equals(l.MealTitle, meal, StringComparison.OrdinalIgnoreCase));

        return line is null ? 1 : FoodBoard.Quantity(line);
    }

    private void CountPortions()
    {
        foreach (OrderCostRow cost in Costs)
        {
            // A person with one plate of the meal counts the saved quantity (1 when the saved
            // order had none), more plates count one each; so one person with a saved quantity of
            // 0.5 and another with two plates give 2.5 portions.
            decimal portions = People.Sum(p => p.Dishes.Count(d =>
                string.Equals(d.Meal, cost.Meal, StringComparison.OrdinalIgnoreCase)) switch
            {
                0 => 0,
                1 => QuantityOf(p.Person, cost.Meal),
                var plates => plates,
            });
            // One portion shows nothing; 2.5 portions show as "× " followed by the figure.
            cost.Portions = portions == 1 ? "" : "× " + FoodViewModel.Figure(portions);
        }

        HasCosts = Costs.Count > 0;
        PricesChanged();
    }

    /// <summary>A price was typed somewhere.  When the lines carry prices the total is their
    /// sum; otherwise what somebody typed stays as it was.</summary>
    public void PricesChanged()
    {
        // While the sheet is being filled or terms are written, the total is left alone; the
        // caller runs this once the fields stand.
        if (_applying) return;

        MealOrder order = Draft();
        TotalLocked = FoodOrders.HasLinePrices(order);

        if (TotalLocked)
        {
            decimal? sum = FoodBoard.LinesTotal(order);
            Total = sum?.ToString("0.00", CultureInfo.InvariantCulture) ?? "";
        }
    }

    /// <summary>
    /// A new order takes its currency, its shipping and its discount from the supplier's terms
    /// for these portions; what was typed by hand stays.
    /// </summary>
    private void ApplyTerms()
    {
        // Terms only fill a new order; an order opened for editing keeps the values it was saved
        // with.
        if (_applying || !IsNew) return;

        MealOrder order = Draft();
        decimal portions = FoodBoard.Portions(order);
        // The supplier's terms get an order total only when the lines carry prices; otherwise they
        // see null and go by portions alone.
        decimal? orderTotal = FoodOrders.HasLinePrices(order) ? order.Selections.SelectMany(s => s.Lines).Sum(FoodBoard.LineAmount) : null;

        OrderTerms terms = FoodOrders.Terms(_food.Board.CompanyTitled(Supplier), portions, orderTotal);

        // The fields written from the terms must not count as typed, or the next change of
        // supplier or dishes would no longer refill them.
        _applying = true;

        // Currency falls back to the currency of an earlier order from the same supplier, then to
        // CHF, so a new order always has one unless it was typed.
        if (!_typed.Contains(nameof(Currency)))
            Currency = terms.Currency
                ?? _food.Board.Orders.FirstOrDefault(o => o.CompanyTitle == Supplier)?.PriceCurrency
                ?? "CHF";

        // Shipping and discount are only written when the terms give a value; otherwise whatever
        // the field holds stays.
        if (!_typed.Contains(nameof(Shipping)) && terms.Shipping is { } shipping)
            Shipping = Text(shipping);

        if (!_typed.Contains(nameof(Discount)) && terms.Discount is { } discount)
            Discount = Text(discount);

        _applying = false;

        PricesChanged();
    }

    private void Typed(string field)
    {
        // Only changes made outside filling count as typed; this is what keeps hand-typed
        // currency, shipping and discount from being overwritten by the terms.
        if (!_applying) _typed.Add(field);
    }

    /// <summary>Opens the sheet on null for a new order.</summary>
    public async Task OpenAsync(StoredFood food, MealOrder? order)
    {
        _food = food;
        _before = order;
        _typed.Clear();
        // Every field written below would otherwise mark itself as typed and rerun the totals on a
        // half-filled sheet.
        _applying = true;

        IsNew = order is null;
        Heading = order is null
            ? Loc.T("food.newOrder")
            : order.CompanyTitle is { } name ? $"{name} #{order.Number}" : order.Title;
        Message = "";

        // The contacts: suppliers, and people to add.
        IReadOnlyList<Contact> people;
        await using (TrailDb contacts = AppServices.SpaceOf(Module.People).OpenDb())
            people = await Stores.ContactsAsync(contacts);

        // Suppliers: companies with the meals role (English or German), and those already ordered from.
        Fill(Suppliers, people.Where(c => c.Kind is ContactKind.Company &&
                (c.Roles.Contains("meals", StringComparer.OrdinalIgnoreCase) ||
                 c.Roles.Contains("mahlzeiten", StringComparer.OrdinalIgnoreCase))).Select(c => c.Title)
            .Concat(food.Board.Orders.Select(o => o.CompanyTitle).OfType<string>())
            .Concat(order?.CompanyTitle is { } company ? new[] { company } : [])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.CurrentCultureIgnoreCase));
        Fill(MealTitles, food.Board.Meals.Select(m => m.Title));

        // A new order starts with the supplier of the first stored order, or else the first
        // supplier in the list; null when there are neither.
        Supplier = order?.CompanyTitle ?? food.Board.Orders.FirstOrDefault()?.CompanyTitle ?? Suppliers.FirstOrDefault();
        Number = order?.Number ?? "";
        OrderDate = Writes.Day(order?.OrderDate ?? AppServices.Today);
        DeliveryDate = Writes.Day(order?.DeliveryDate);
        Currency = order?.PriceCurrency ?? "";
        Discount = Text(order?.Discount);
        Shipping = Text(order?.Shipping);
        VatRate = Text(order?.VatRate);
        VatAmount = Text(order?.VatAmount);
        Total = Text(order?.Price);

        People.Clear();

        // The people of the plan and those in the order, each with the dishes they ordered.
        IReadOnlyList<string> crew = Trail.Engine.Food.FoodPlan.People(food.Board);
        IEnumerable<string> eaters = order?.Selections.Select(s => s.PersonTitle) ?? [];

        // A person in both the plan and the saved order appears once, matched regardless of case.
        foreach (string companion in crew.Concat(eaters).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            IReadOnlyList<OrderLine> lines = order?.Selections
                .FirstOrDefault(s => string.Equals(s.PersonTitle, companion, StringComparison.OrdinalIgnoreCase))?.Lines
                ?? [];
            var row = new OrderPersonRow(this, companion);
            foreach (OrderLine line in lines)
                row.Dishes.Add(new OrderDishRow(row, line.MealTitle));
            People.Add(row);
        }

        Fill(OtherPeople, people.Where(c => c.Kind is ContactKind.Person && !People.Any(
            p => string.Equals(p.Person, c.Title, StringComparison.OrdinalIgnoreCase))).Select(c => c.Title));

        Costs.Clear();
        foreach (OrderDish dish in order is null ? []
            : Trail.Engine.Food.FoodOrders.Dishes(order))
        {
            Costs.Add(new OrderCostRow(this, dish.MealTitle)
            {
                Price = Text(dish.UnitPrice),
            });
        }

        // Filling is over here, so the portion count and the total that follow are worked out on
        // the whole sheet.
        _applying = false;
        CountPortions();

        // Setting the supplier above ran with the flag up and did nothing, so a new order takes
        // its terms here.
        if (order is null) ApplyTerms();

        IsOpen = true;
    }

    /// <summary>The order as the sheet now stands: each person's dishes with their prices.</summary>
    private MealOrder Draft()
    {
        // Prices are keyed by meal title ignoring case, matching how dishes and cost rows are
        // compared everywhere else; a meal with no cost row, or a price that does not parse, gets
        // no price on its line.
        var prices = Costs.ToDictionary(c => c.Meal, c => MealSheetViewModel.Number(c.Price),
            StringComparer.OrdinalIgnoreCase);

        return new MealOrder
        {
            // The title the order already has is kept; a new one is made when saving.
            Title = _before?.Title ?? "",
            Discount = MealSheetViewModel.Number(Discount),
            Shipping = MealSheetViewModel.Number(Shipping),
            Selections = People.Where(p => p.Dishes.Count > 0).Select(p => new OrderSelection(p.Person,
                p.Dishes.GroupBy(d => d.Meal, StringComparer.OrdinalIgnoreCase).Select(g =>
                {
                    OrderLine? saved = _before?.Selections
                        .FirstOrDefault(s => string.Equals(s.PersonTitle, p.Person, StringComparison.OrdinalIgnoreCase))
                        ?.Lines.FirstOrDefault(l => string.Equals(l.MealTitle, g.Key, StringComparison.OrdinalIgnoreCase));
                    // A single plate keeps the quantity the saved order had for that person and
                    // meal, so a fractional or larger quantity is not lost by reopening; two or
                    // more plates of the same meal replace it with the plate count.
                    decimal? quantity = g.Count() == 1 ? saved?.Quantity : g.Count();
                    return new OrderLine(g.First().Meal, prices.GetValueOrDefault(g.Key), quantity, saved?.Discount);
                })
                .ToList())).ToList(),
        };
    }

    [RelayCommand]
    private void Close() => Unsaved.Leave();

    [RelayCommand]
    private async Task Save()
    {
        string number = Number.Trim();

        if (Supplier is null) { Message = Loc.T("food.needsSupplier"); return; }
        if (OrderDate is not { } day) { Message = Loc.T("food.needsOrderDate"); return; }

        // The name of the order is made of the date and the number; without a number two
        // orders of the same day would have the same name.
        if (IsNew && number.Length is 0) { Message = Loc.T("food.needsNumber"); return; }

        string title = _before?.Title
            ?? FoodOrders.Title(Writes.Iso(day), number);

        // Only a new order is checked against the stored titles; an edited one keeps the title it
        // already has.
        if (IsNew && _food.Board.Orders.Any(o => o.Title == title)) { Message = Loc.T("food.orderTaken"); return; }

        MealOrder order = Draft();
        bool lineTotals = FoodOrders.HasLinePrices(order);

        var body = new Dictionary<string, JsonElement>
        {
            ["companyTitle"] = Writes.Json(Supplier),
            ["orderDate"] = Writes.Json(Writes.Iso(day)),
            ["deliveryDate"] = Writes.Json(Writes.Iso(DeliveryDate)),
            ["price"] = Writes.Json(lineTotals ? FoodBoard.LinesTotal(order) : MealSheetViewModel.Number(Total)),
            ["priceCurrency"] = Writes.Json(Writes.Blank(Currency)?.ToUpperInvariant()),
            ["discount"] = Writes.Json(order.Discount),
            ["shipping"] = Writes.Json(order.Shipping),
            ["vatRate"] = Writes.Json(MealSheetViewModel.Number(VatRate)),
            ["vatAmount"] = Writes.Json(MealSheetViewModel.Number(VatAmount)),
            ["selections"] = JsonSerializer.SerializeToElement(order.Selections, SeedFolder.Json),
        };

        string now = DateTime.Now.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture);

        await using (TrailDb db = AppServices.SpaceOf(Module.Food).OpenDb())
        {
            // Without a writer for the database nothing is saved and the sheet stays open.
            if (AppServices.SpaceOf(Module.Food).WriterFor(db) is not { } writer) return;

            // An order whose id is not known is added as a new one, with its title, number and
            // creation time.
            if (_before is not null && _food.Ids.TryGetValue(_before.Path, out Guid uid))
            {
                // The modified time is only written when the save reports a change.
                if (await Writes.SaveAsync(writer, "mealOrder", uid, _before, body))
                    await writer.EditAsync("mealOrder", uid, new Dictionary<string, JsonElement> { ["modified"] = Writes.Json(now) });
            }
            else
            {
                body["title"] = Writes.Json(title);
                body["number"] = Writes.Json(number);
                body["created"] = Writes.Json(now);
                body["modified"] = Writes.Json(now);
                await writer.AddAsync("mealOrder", body);
            }
        }

        IsOpen = false;
        await _saved();
    }

    /// <summary>
    /// Up to two decimals without trailing zeros and with a dot, so 12.50 shows as 12.5; null gives
    /// an empty field.
    /// </summary>
    public static string Text(decimal? value) =>
        value?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (T item in items) target.Add(item);
    }

    partial void OnSupplierChanged(string? value) => ApplyTerms();
    /// <summary>
    /// Currency is not a price, so changing it does not rerun the totals.
    /// </summary>
    partial void OnCurrencyChanged(string? value) => Typed(nameof(Currency));
    partial void OnDiscountChanged(string? value) { Typed(nameof(Discount)); PricesChanged(); }
    partial void OnShippingChanged(string? value) { Typed(nameof(Shipping)); PricesChanged(); }

    partial void OnAddPersonChanged(string? value)
    {
        if (value is null) return;
        // The name is compared exactly here, unlike elsewhere; setting the property back to null
        // lets the same name be picked again, and that second change returns at the null check.
        if (!People.Any(p => p.Person == value)) People.Add(new OrderPersonRow(this, value));
        OtherPeople.Remove(value);
        AddPerson = null;
    }
}
