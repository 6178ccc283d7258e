/*
 * Avalonia user control whose content is built from its paired markup.
 */
using Avalonia.Controls;

namespace TrailApp.Views.Pages;

public partial class FoodPage : UserControl
{
    public FoodPage()
    {
        // Creates the markup-declared controls when the page is constructed.
        InitializeComponent(true);
    }
}
