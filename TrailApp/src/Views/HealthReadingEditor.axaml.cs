/*
 * Loads the inline reading editor's markup and forwards its cancel click to the bound view model's
 * cancel command.
 */
using TrailApp.ViewModels;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace TrailApp.Views;

/// <summary>The inline editor for one Health reading.</summary>
public partial class HealthReadingEditor : UserControl
{
    public HealthReadingEditor() => AvaloniaXamlLoader.Load(this);
    /// <summary>
    /// The null-conditional call ignores the click when DataContext is not the reading editor view
    /// model.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) =>
        (DataContext as ViewModels.HealthReadingEditor)?.CancelCommand.Execute(null);
}
