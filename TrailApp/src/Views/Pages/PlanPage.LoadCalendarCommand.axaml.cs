/*
 * Builds the page and runs the calendar-loading command of any MainViewModel that becomes its data
 * context.
 */
using Avalonia.Controls;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class PlanPage : UserControl
{
    public PlanPage()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Runs again on each context change; other context types, including null, load
            // nothing.
            if (DataContext is MainViewModel vm) vm.LoadCalendarCommand.Execute(null);
        };
    }
}
