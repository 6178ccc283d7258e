/*
 * Avalonia user control whose code only loads its markup layout.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TrailApp.Views.Pages;

public partial class NotfallPage : UserControl
{
    public NotfallPage()
    {
        // Builds the controls declared in the paired axaml file.
        InitializeComponent();
    }
}
