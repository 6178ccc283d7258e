/*
 * Forwards text box events to the view model in DataContext: edits call MarkTyping, and losing
 * focus calls StopTyping, then flushes the trip or day-end value.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TrailApp.Views.Pages;

public partial class FoodPage : UserControl
{
    public FoodPage() { InitializeComponent(); }

    /// <summary>
    /// Both casts use `as` with `?.`, so if DataContext is neither view model type, nothing is
    /// called.
    /// </summary>
    private void OnTripLostFocus(object s, RoutedEventArgs e) { (DataContext as ViewModels.MainViewModel)?.StopTyping(); (DataContext as ViewModels.FoodViewModel)?.FlushTrip(); }
    private void OnDayLostFocus (object s, RoutedEventArgs e) { (DataContext as ViewModels.MainViewModel)?.StopTyping(); (DataContext as ViewModels.FoodViewModel)?.FlushDayEnd(); }
    private void OnTripChanged(object s, TextChangedEventArgs e) { if (DataContext is ViewModels.MainViewModel m) m.MarkTyping(); }
    private void OnDayChanged (object s, TextChangedEventArgs e) { if (DataContext is ViewModels.MainViewModel m) m.MarkTyping(); }
}
