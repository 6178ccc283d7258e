using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TrailApp.Views.Pages;

public partial class PlanPage : UserControl
{
    public PlanPage()
    {
        // Builds the controls from PlanPage.axaml, whose bindings expect a MainViewModel
        // DataContext.
        AvaloniaXamlLoader.Load(this);
    }
}
