/*
 * Avalonia page control whose code only loads the layout declared in its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Trail.Engine;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class TravelSheets : UserControl
{
    public TravelSheets() => InitializeComponent();
}
