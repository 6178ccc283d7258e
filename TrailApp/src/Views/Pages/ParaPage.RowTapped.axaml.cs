/*
 * Turns a tap on a row into a toggle of that row through the main view model's toggle command.
 */
using Avalonia.Controls;
using Avalonia.Input;
using TrailApp.ViewModels;
using TrailApp.ViewModels.Pages;

namespace TrailApp.Views.Pages;

public partial class ParaPage : UserControl
{
    private void OnRowTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Control c && c.DataContext is ParaRow row && DataContext is MainViewModel vm)
        {
            // Marks the tap handled so parent handlers don't also react; taps on anything other
            // than a row are left unhandled.
            e.Handled = true;
            vm.Para.ToggleCommand.Execute(row);
        }
    }
}
