/*
 * Builds the link sheet control, loading its markup through InitializeComponent.
 */
using Avalonia.Controls;

namespace TrailApp.Views;

public partial class LinkSheet : UserControl
{
    public LinkSheet()
    {
        InitializeComponent();
    }
}
