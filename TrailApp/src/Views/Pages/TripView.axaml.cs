using Avalonia;
using Avalonia.Controls;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class TripView : UserControl
{
    private TripDetailViewModel _detail;

    public TripView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Unhook the previous detail first, or a replaced DataContext keeps the old view model
            // raising scroll resets into this view.
            if (_detail != null) _detail.PropertyChanged -= OnDetailChanged;
            // Null when the context isn't a MainViewModel; the handler then stays detached.
            _detail = (DataContext as MainViewModel)?.Trips.Detail;
            if (_detail != null) _detail.PropertyChanged += OnDetailChanged;
        };
    }

    // Returning to Trips must start at the top — a scrolled-down trip view shouldn't carry its
    // position into the next trip, and switching tabs reads as a fresh arrival too. Only when the
    // *trip* (or its tab) changes, not on ordinary data refreshes like a coordinate update.
    private void OnDetailChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Title stands in for trip identity here.
        if (e.PropertyName == nameof(TripDetailViewModel.Tab)
            || e.PropertyName == nameof(TripDetailViewModel.Title))
            Body.Offset = new Vector(0, 0);
    }
}
