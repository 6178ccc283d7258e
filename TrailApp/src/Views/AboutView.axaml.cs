/*
 * Avalonia code-behind for a user control whose layout is defined in XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TrailApp.Views;

public partial class AboutView : UserControl
{
    /// <summary>
    /// Passing true makes the generated initializer load the control's XAML markup.
    /// </summary>
    public AboutView() => InitializeComponent(true);
}
