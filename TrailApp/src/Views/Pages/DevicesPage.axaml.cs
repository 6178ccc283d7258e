/*
 * Code-behind for a page whose layout comes entirely from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TrailApp.Views.Pages;

public partial class DevicesPage : UserControl
{
    public DevicesPage()
    {
        // Builds the control tree from the markup; nothing else here sets the page's content.
        AvaloniaXamlLoader.Load(this);
    }
}
