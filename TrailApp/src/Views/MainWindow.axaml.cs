using Avalonia.Controls;

namespace TrailApp.Views;

/// <summary>
/// The desktop window: the shell's <see cref="MainView"/>, on the MainViewModel that App hands in as
/// DataContext. Closing is held by App through MainViewModel.HoldsQuit.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
