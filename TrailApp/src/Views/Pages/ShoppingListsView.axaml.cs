/*
 * Avalonia user control whose constructor loads its layout from the paired XAML markup.
 */
using Avalonia.Controls;

namespace TrailApp.Views.Pages
{
    public partial class ShoppingListsView : UserControl
    {
        public ShoppingListsView()
        {
            InitializeComponent();
        }
    }
}
