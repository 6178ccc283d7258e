/*
 * Code-behind for a control whose layout is loaded from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TrailApp.Views.Pages;

public partial class TravelSheets : UserControl
{
    public TravelSheets()
    {
        InitializeComponent();
    }
}
