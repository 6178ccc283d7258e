/*
 * Avalonia user control whose code only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace TrailApp.Views.Pages
{
    public partial class BrandPage : UserControl
    {
        public BrandPage()
        {
            // Named child controls exist only after this call.
            InitializeComponent();
        }
    }
}
