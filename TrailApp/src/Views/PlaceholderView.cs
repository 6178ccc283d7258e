using Avalonia;
using Avalonia.Controls;
using TrailApp.Localization;

namespace TrailApp.Views;

/// <summary>
/// What the view locator shows for a view model that has no view of its own: a plain line naming
/// it, bound to the view model so the slot is never empty.
/// </summary>
public class PlaceholderView : UserControl
{
    public PlaceholderView()
    {
        var line = new TextBlock { Margin = new Thickness(24) };
        line.Classes.Add("muted");
        Content = line;
        DataContextChanged += (_, _) => line.Text = Loc.T("placeholder.noView", DataContext?.GetType().Name ?? "");
    }
}
