/*
 * Avalonia user control whose content is built from its paired markup file.
 */
using Avalonia.Controls;

namespace TrailApp.Views.Pages
{
    public partial class SettingsPage : UserControl
    {
        public SettingsPage()
        {
            InitializeComponent();
        }
    }
}
