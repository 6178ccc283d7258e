/*
 * Avalonia user control whose content is built from its paired XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TrailApp.Views.Pages;

public partial class DefectsView : UserControl
{
    public DefectsView()
    {
        // Without this load, the control would show no content.
        AvaloniaXamlLoader.Load(this);
    }
}
