using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TrailApp.Views.Pages;

public partial class HomePage : UserControl
{
    /// <summary>
    /// Loads the separate Avalonia markup layout when the page is created.
    /// </summary>
    public HomePage()
    {
        // Must run first so that named controls exist before they're used.
        InitializeComponent();
    }
}
