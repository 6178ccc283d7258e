/*
 * Avalonia page whose constructor builds its controls from the paired markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TrailApp.Views.Pages
{
    public partial class HealthPage : UserControl
    {
        public HealthPage()
        {
            // Without this call, the page has no content from its markup.
            InitializeComponent();
        }
    }
}
