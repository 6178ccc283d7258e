/*
 * Sets up the shopping lists page and builds a text block that shows an item's Name through a data
 * binding.
 */
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Trail.Engine.Services;
using Trail.Data.Models;
using Trail.Data.Repositories;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class ShoppingListsView : UserControl
{
    public ShoppingListsView()
    {
        InitializeComponent();
    }

    private static Control BuildItemText()
    {
        var text = new TextBlock();
        // Name is looked up on whatever DataContext the TextBlock gets once placed, so it shows
        // that object's Name.
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        return text;
    }
}
