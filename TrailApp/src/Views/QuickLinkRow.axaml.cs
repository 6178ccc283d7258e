/*
 * Avalonia user control whose constructor builds its visual tree from the paired XAML markup.
 */
using Avalonia.Controls;

namespace TrailApp.Views;

public partial class QuickLinkRow : UserControl
{
    public QuickLinkRow()
    {
        InitializeComponent();
    }
}
