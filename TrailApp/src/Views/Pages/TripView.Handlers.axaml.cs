using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class TripView : UserControl
{
    private void OnRemoveCoTrekker(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The remove button sits inside the chip template, so its DataContext is the chip's
        // CoTrekkerListItem.
        if ((sender as Control)?.DataContext is CoTrekkerListItem item)
            (DataContext as TripViewModel)?.RemoveCoTrekkerCommand?.Execute(item);
    }

    /// <summary>
    /// Body of the itinerary tab, shown after the Trail report has filled in the places
    /// notes. Guarded so a second ReportReady (the co-trekker snapshot refresh) doesn't
    /// rebuild the whole Expander tree a second time.
    /// </summary>
    private void OnPlacesNotesReady(object? sender, EventArgs e)
    {
        // A second ReportReady returns here, so the existing view and its expander state are kept.
        if (PlacesNotesHost.Content != null)
            return;
        PlacesNotesHost.Content = new PlacesNotesView
        {
            DataContext = (DataContext as TripViewModel)?.PlacesNotesSection,
        };
    }

    /// <summary>
    /// Applies the synced changes, letting the user pick the directory to apply to,
    /// then reloads the trip.
    /// </summary>
    private async void OnApplySyncedChanges(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if ((DataContext as TripViewModel)?.ApplySyncedChangesCommand is not { } apply)
            return;

        // Runs off the UI thread; the picker callback must marshal to the UI itself. The apply
        // finishes before reload is looked up.
        await Task.Run(async () => await apply.ExecuteAllAsync(SyncConflictWindow.PickDirectoryAsync));

        // DataContext is read again because it may have changed during the apply.
        if ((DataContext as TripViewModel)?.ReloadAfterSyncApplyCommand is { } reload)
            await Task.Run(async () => await reload.ExecuteAsync(null));
    }
}
