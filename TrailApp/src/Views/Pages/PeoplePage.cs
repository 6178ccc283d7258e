/*
 * Avalonia user control whose constructor loads the layout declared in its markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Trail.Engine;
using Trail.Ui;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages
{
    public partial class PeoplePage : UserControl
    {
        public PeoplePage()
        {
            // Named controls from the markup are unavailable until this call builds them.
            InitializeComponent();
        }
    }
}
