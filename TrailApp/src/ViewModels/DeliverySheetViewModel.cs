using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Food;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>One order that can be ticked onto a delivery.</summary>
public sealed partial class DeliveryOrderChoice : ObservableObject
{
    private readonly DeliverySheetViewModel sheet;

    /// <param name="label">What the checkbox reads as — the order's company, number and date.</param>
    public DeliveryOrderChoice(DeliverySheetViewModel sheet, MealOrder order, string label)
    {
        this.sheet = sheet;
        Order = order;
        Label = label;
    }

    public MealOrder Order { get; }

    public string Label { get; }

    /// <summary>Ticking one also lays its outstanding lines onto the sheet.</summary>
    [ObservableProperty]
    private bool isChecked;

    partial void OnIsCheckedChanged(bool value)
    {
        if (value) { sheet.Ticked(Order); }
    }
}

/// <summary>One meal's line on the sheet beside the delivery's date.</summary>
public sealed partial class DeliveryItemRow : ObservableObject
{
    [ObservableProperty]
    private string meal = "";

    [ObservableProperty]
    private string quantity = "1";
}

/// <summary>The sheet for recording a delivery of meals against orders.</summary>
public partial class DeliverySheetViewModel : EditSheet
{
    private Func<Task> saved;
    private StoredFood _food = new(FoodBoard.Empty, new Dictionary<string, Guid>());
    private MealDelivery? _before;
    /// <summary>
    /// Set while Open rebuilds the order list, so ticks restored from a saved delivery do not add
    /// their lines a second time.
    /// </summary>
    private bool _opening;

    public DeliverySheetViewModel(Func<Task> saved) => this.saved = saved;

    public ObservableCollection<DeliveryOrderChoice> Orders { get; } = [];

    public ObservableCollection<DeliveryItemRow> Items { get; } = [];

    public ObservableCollection<string> MealTitles { get; } = [];

    [ObservableProperty]
    private string heading = "";

    [ObservableProperty]
    private string message = "";

    [ObservableProperty]
    private DateTime? date;

    public void Open(StoredFood food, MealDelivery? delivery, MealOrder? from)
    {
        _food = food;
        _before = delivery;
        _opening = true;
        Heading = delivery is null ? Loc.T("food.recordDelivery") : Formats.Date(delivery.DeliveryDate ?? delivery.Title);
        Message = "";
        Date = Writes.Day(delivery?.DeliveryDate ?? AppServices.Today);
        Fill(MealTitles, food.Board.Meals.Select(m => m.Title));
        Items.Clear();
        foreach (var item in delivery?.Items ?? [])
        {
            Items.Add(new DeliveryItemRow { Meal = item.MealTitle, Quantity = FoodViewModel.Figure(item.Quantity) });
        }
        var namedAfter = delivery?.OrderTitles ?? [];

        // Orders not yet delivered, those the delivery already names and the one it is
        // recorded from — twelve at most.
        Orders.Clear();
        // Orders the delivery names and the one it is recorded from are placed first, before
        // Take, so other orders cannot push them off the list.
        foreach (var o in food.Board.Orders.Where(o => namedAfter.Contains(o.Title) || o == from || !FoodOrders.IsDelivered(food.Board, o)).OrderByDescending(o => namedAfter.Contains(o.Title) || o == from).Take(12))
        {
            var placed = new[] { o.CompanyTitle, o.Number is { Length: > 0 } n ? "#" + n : o.Title, o.OrderDate is { } on ? Formats.Date(on) : null }.OfType<string>();
            Orders.Add(new DeliveryOrderChoice(this, o, string.Join(" · ", placed))
            {
                IsChecked = namedAfter.Contains(o.Title)
            });
        }

        // Cleared before the order being recorded from is ticked, so only that order lays its
        // lines onto the sheet.
        _opening = false;

        // The order the delivery is recorded from is ticked once opening is over, so its
        // outstanding lines are laid onto the sheet.
        if (from is not null && Orders.FirstOrDefault(o => o.Order == from) is { } named)
        {
            named.IsChecked = true;
        }
        IsOpen = true;
    }

    /// <summary>A ticked order lays its outstanding lines onto the sheet, adding to a line
    /// already there for the same meal.</summary>
    public void Ticked(MealOrder order)
    {
        // Only ticking adds lines. Unticking leaves every line where it is, so lines already added
        // stay on the sheet.
        if (_opening) { return; }
        // Passing the edited delivery's path lets its own items be counted as still outstanding,
        // so an edit is not shown as already delivered.
        foreach (var item in FoodOrders.Outstanding(_food.Board, order, _before?.Path))
        {
            // Meal names match without regard to case or surrounding spaces, so "Soup " typed by
            // hand merges with "soup" from an order.
            var match = Items.FirstOrDefault(i => string.Equals(i.Meal.Trim(), item.MealTitle, StringComparison.OrdinalIgnoreCase));
            if (match is not null)
            {
                // A quantity that will not read as a number counts as 1 before the order's amount
                // is added, e.g. "x" plus 3 gives 4.
                match.Quantity = FoodViewModel.Figure((MealSheetViewModel.Number(match.Quantity) ?? 1) + item.Quantity);
            }
            else
            {
                Items.Add(new DeliveryItemRow { Meal = item.MealTitle, Quantity = FoodViewModel.Figure(item.Quantity) });
            }
        }
    }

    [RelayCommand]
    private void AddItem() => Items.Add(new DeliveryItemRow());

    [RelayCommand]
    private void RemoveItem(DeliveryItemRow row)
    {
        if (row is not null) { Items.Remove(row); }
    }

    [RelayCommand]
    private void Close() => Unsaved.Leave();

    [RelayCommand]
    private async Task Save()
    {
        if (Date is not { } day)
        {
            Message = Loc.T("food.needsDeliveryDate");
            return;
        }
        // Rows with a blank meal are dropped, and quantities below 1 or unreadable ones are stored
        // as 1.
        var items = Items.Where(i => i.Meal.Trim().Length > 0)
            .Select(i => new DeliveryItem(_food.Board.MealTitled(i.Meal.Trim())?.Title ?? i.Meal.Trim(), Math.Max(1, MealSheetViewModel.Number(i.Quantity) ?? 1)))
            .ToList();
        var iso = Writes.Iso(day);
        var fields = new Dictionary<string, System.Text.Json.JsonElement>
        {
            ["deliveryDate"] = Writes.Json(iso),
            ["orderTitles"] = Writes.Json<IReadOnlyList<string>>([.. Orders.Where(o => o.IsChecked).Select(o => o.Order.Title)]),
            ["items"] = System.Text.Json.JsonSerializer.SerializeToElement((IReadOnlyList<DeliveryItem>)items, Trail.Engine.Seed.SeedFolder.Json)
        };
        await using (var db = AppServices.SpaceOf(Module.Food).OpenDb())
        {
            // With no writer the sheet stays open and nothing is saved.
            if (AppServices.SpaceOf(Module.Food).WriterFor(db) is not { } writer) { return; }
            // Without a stored id for the old path, the delivery is added as a new one.
            if (_before is { } before && _food.Ids.TryGetValue(before.Path, out var id))
            {
                await Writes.SaveAsync(writer, "mealDelivery", id, before, fields);
            }
            else
            {
                // A delivery carries its date in its title too, like every other dated slip.
                fields["title"] = Writes.Json(FoodOrders.DeliveryTitle(_food.Board, iso));
                // The invariant culture keeps the stamp as digits and dashes whatever the user's
                // locale.
                fields["created"] = Writes.Json(DateTime.Now.ToString("yyyy-MM-ddTHH:mm", System.Globalization.CultureInfo.InvariantCulture));
                await writer.AddAsync("mealDelivery", fields);
            }
        }
        IsOpen = false;
        await saved();
    }

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }
}
