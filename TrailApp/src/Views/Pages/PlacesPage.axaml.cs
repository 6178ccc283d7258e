/*
 * Copies the bound MainViewModel's place measurements text to the clipboard when this handler
 * runs, logging any failure.
 */
namespace TrailApp.Views.Pages;

using Avalonia.Controls;
using Avalonia.Input.Platform;
using TrailApp.Services;
using TrailApp.ViewModels;

public partial class PlacesPage : UserControl
{
    public PlacesPage()
    {
        InitializeComponent();
    }

    private async void CopyMeasurements(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;

        // The clipboard is reached through the hosting top-level, so it is null when the control
        // isn't attached.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return;

        try
        {
            await clipboard.SetTextAsync(vm.Places.MeasurementsText);
        }
        catch (System.Exception ex)
        {
            // Logged rather than rethrown, because an exception leaving an async void handler has
            // no caller to catch it.
            Problems.Log(ex);
        }
    }
}
