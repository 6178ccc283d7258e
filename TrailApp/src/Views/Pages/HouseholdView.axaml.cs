/*
 * Avalonia user control with no logic of its own beyond building the layout declared in its
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Trail.Sync;
using Trail.Ui.Entities.Enums;
using Trail.Ui.Services;
using Trail.Ui.Services.MarkdownHelp;
using TrailApp.Services;
using TrailApp.ViewModels.Pages;

namespace TrailApp.Views.Pages;

public partial class HouseholdView : UserControl
{
    public HouseholdView()
    {
        // Must run first, so controls declared in the markup exist before any code uses them.
        InitializeComponent();
    }
}
