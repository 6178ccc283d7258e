/*
 * Closes the page when Escape is pressed, by running the main view model's back command if that
 * command can currently execute.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace TrailApp.Views.Pages;

public partial class FoodPage : UserControl
{
    public FoodPage() { InitializeComponent(); }

    private void OnRootKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is ViewModels.MainViewModel vm && e.Key == Key.Escape && vm.BackCommand.CanExecute(null))
        {
            // Marking the key handled first stops the Escape from routing further.
            e.Handled = true;
            vm.BackCommand.Execute(null);
        }
    }
}
