/*
 * Runs the view model's load command each time the page loads, and builds plain or spaced stack
 * panels.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class ProcessesPage : UserControl
{
    public ProcessesPage()
    {
        // DataContext must already be a ProcessesViewModel at load, or the cast fails.
        this.Loaded += (s, e) => ((ProcessesViewModel)DataContext!).LoadCommand.ExecuteAsync(null);
        this.InitializeComponent();
    }

    private static StackPanel BuildItemsPanel()
    {
        return new StackPanel();
    }

    private static StackPanel BuildSpacedItemsPanel()
    {
        var panel = new StackPanel();
        // Template priority lets a locally set Spacing override this 12.
        panel.SetValue(StackPanel.SpacingProperty, 12d, BindingPriority.Template);
        return panel;
    }
}
