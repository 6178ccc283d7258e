using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TrailApp.Views;

/// <summary>
/// Code-behind for the About page; all content comes from AboutViewModel bindings.
/// </summary>
public class AboutView : UserControl
{
    public AboutView() => InitializeComponent(true);

    /// <summary>
    /// Passing false skips loading the XAML, leaving the control empty.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
