using TrailApp.ViewModels;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TrailApp.Views;

/// <summary>
/// The Health dashboard page: a hub of cards.
/// </summary>
public partial class HealthView : UserControl
{
    public HealthView() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Unsubscribes before returning to the hub, so each subscription triggers one return and a
    /// repeat subscription isn't called twice.
    /// </summary>
    private void OnDrilledBack(object? sender, System.EventArgs e)
    {
        if (DataContext is HealthViewModel vm)
        {
            vm.MedicationEditor.DrilledBack -= OnDrilledBack;
            vm.ReturnToHub();
        }
    }
}
