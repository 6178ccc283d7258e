using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TrailApp.ViewModels;

public sealed partial class OrderPersonRow(OrderSheetViewModel sheet, string person) : ObservableObject
{
    public OrderSheetViewModel Sheet { get; } = sheet;
    public string Person { get; } = person;
    /// <summary>
    /// Starts empty; the sheet fills it through AddDish.
    /// </summary>
    public ObservableCollection<OrderDishRow> Dishes { get; } = [];
    /// The text of the row's ➕ box; committing it adds a dish to this person.
    [ObservableProperty] string _adding = "";

    /// <summary>
    /// Passes the current box text as is; any trimming, empty-text or duplicate handling is left to
    /// the sheet.
    /// </summary>
    [RelayCommand] void Add() => Sheet.AddDish(this, Adding);
}

public sealed class OrderDishRow(OrderPersonRow person, string meal) : ObservableObject
{
    public OrderPersonRow Person { get; } = person;
    public string Meal { get; } = meal;
}

/// A sheet-level meal cost row: the meal with its editable portions and price.
public sealed partial class OrderCostRow(OrderSheetViewModel sheet, string meal) : ObservableObject
{
    private readonly OrderSheetViewModel _sheet = sheet;

    public string Meal { get; } = meal;
    /// The portions cell (editable).
    [ObservableProperty] string _portions = "";
    /// The price cell (editable); a change makes the sheet recompute its prices.
    [ObservableProperty] string _price = "";
    /// <summary>
    /// Raised by the generated Price setter only when the value actually changes, so assigning the
    /// same text does not trigger a recompute; every real edit, including clearing the cell, asks
    /// the sheet to recompute.
    /// </summary>
    partial void OnPriceChanged(string value) => _sheet.PricesChanged();
}
