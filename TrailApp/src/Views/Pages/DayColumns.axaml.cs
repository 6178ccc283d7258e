using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.VisualTree;

namespace TrailApp.Views.Pages;

/// <summary>
/// Panel that hosts the Food page's days as columns.
/// </summary>
public class DayColumns : Panel
{
    /// <summary>
    /// Defaults match the values FoodPage sets, so the panel looks the same whether or not a caller
    /// sets them.
    /// </summary>
    public static readonly StyledProperty<double> NarrowestProperty =
        AvaloniaProperty.Register<DayColumns, double>(nameof(Narrowest), 140);

    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<DayColumns, double>(nameof(Spacing), 10);

    public DayColumns()
    {
        // Turning clipping off lets card content such as shadows draw past the panel's edge.
        ClipToBounds = false;
    }

    /// <summary>The narrowest a column may be before it goes to a new row.</summary>
    public double Narrowest
    {
        get => GetValue(NarrowestProperty);
        set => SetValue(NarrowestProperty, value);
    }

    /// <summary>Horizontal space between columns, and between rows.</summary>
    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }
}
