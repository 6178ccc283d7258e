/*
 * Avalonia user control whose constructor sets up its content through InitializeComponent.
 */
using Avalonia.Controls;

namespace TrailApp.Views.Pages;

public partial class TicketsPage : UserControl
{
    public TicketsPage()
    {
        InitializeComponent();
    }
}
