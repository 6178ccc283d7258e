/*
 * Code-behind for a control whose layout is loaded from its markup by InitializeComponent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using TrailApp.Localization;
using TrailData.Food;

namespace TrailApp.Views.Components;

public partial class PlanEntry : UserControl
{
    public PlanEntry()
    {
        InitializeComponent();
    }
}
