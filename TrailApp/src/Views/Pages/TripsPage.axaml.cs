using Avalonia.Controls;

namespace TrailApp.Views.Pages;

public partial class TripsPage : UserControl
{
    public TripsPage()
    {
        // Loads the markup, whose compiled bindings expect a TripsViewModel DataContext.
        InitializeComponent();
    }
}
