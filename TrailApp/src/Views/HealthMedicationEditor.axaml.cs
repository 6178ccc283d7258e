/*
 * Loads the markup and forwards cancel clicks to the bound view model.
 */
using TrailApp.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace TrailApp.Views;

/// <summary>
/// One medication's editor.
/// </summary>
public partial class HealthMedicationEditor : UserControl
{
    public HealthMedicationEditor() => AvaloniaXamlLoader.Load(this);
    /// <summary>
    /// Qualified because the view model shares this class's name; any other DataContext, including
    /// null, ignores the click.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => (DataContext as ViewModels.HealthMedicationEditor)?.CancelCommand.Execute(null);
}
