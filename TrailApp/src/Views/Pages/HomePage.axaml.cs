using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TrailApp.Views.Pages;

public partial class HomePage : InwardModule
{
    /// <summary>How the locator shows Home: as its module, or as a read-only preview.</summary>
    public new InwardModule.ViewMode ViewMode { get => _viewMode; set => _viewMode = value; }

    /// <summary>
    /// Loads the separate Avalonia markup layout when the page is created.
    /// </summary>
    public HomePage()
    {
        // Must run first so that named controls exist before they're used.
        InitializeComponent();
    }
}
