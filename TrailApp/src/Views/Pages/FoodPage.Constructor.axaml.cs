using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TrailApp.Views.Pages;

/// <summary>Root page for the Food area. A segmented header selects one of the four
/// areas; the selected area's content is shown below it.</summary>
public partial class FoodPage : UserControl
{
    /// <summary>
    /// Loads the markup, wiring header buttons and area content from the inherited DataContext.
    /// </summary>
    public FoodPage() => AvaloniaXamlLoader.Load(this);
}
