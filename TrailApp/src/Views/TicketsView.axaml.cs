/*
 * Loads the control's markup and forwards a double-tapped row to the view model's open command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using TrailApp.ViewModels;

namespace TrailApp.Views;

public partial class TicketsView : UserControl
{
    public TicketsView()
    {
        InitializeComponent();
    }

    // Opens the ticket of the double-tapped row.
    private void OnRowDoubleTapped(object? sender, TappedEventArgs e)
    {
        if (DataContext is not TicketsViewModel vm) return;
        if ((sender as Control)?.DataContext is not TicketRow row) return;
        if (vm.OpenCommand is null) return;
        if (vm.OpenCommand.CanExecute(row))
            vm.OpenCommand.Execute(row);
        // Marked handled even when CanExecute refused the row, so ordinary handlers further along
        // the route skip this tap.
        e.Handled = true;
    }
}
