/*
 * Builds the food page from its markup and supplies two panel factories for item lists: a compact
 * one spaced 6 apart and a regular one spaced 8 apart.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using TrailApp.AppLogging;
using Trail.Data.Services;
using Trail.Data.Abstractions;
using Trail.Ui.Animations;
using Trail.Ui.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using TrailApp.ViewModels.ViewModels;
using TrailApp.Views.Windows;
using TrailApp.Services;
using Avalonia.Media.Imaging;
using TrailApp.Views.Components;

namespace TrailApp.Views.Pages;

public partial class FoodPage : UserControl
{
    public FoodPage()
    {
        // Loads the page's markup so the controls it declares exist once construction ends.
        AvaloniaXamlLoader.Load(this);
    }

    private static StackPanel BuildCompactItemsPanel()
    {
        var panel = new StackPanel();
        // Template priority lets a locally set Spacing still override this default.
        panel.SetValue(StackPanel.SpacingProperty, 6d, BindingPriority.Template);
        return panel;
    }

    private static StackPanel BuildItemsPanel()
    {
        var panel = new StackPanel();
        // Same as the compact panel, only with wider spacing.
        panel.SetValue(StackPanel.SpacingProperty, 8d, BindingPriority.Template);
        return panel;
    }
}
