/*
 * Builds in code one clickable row for a plan list: a button whose content is a two-column grid,
 * with a coloured dot and clock text in a fixed 112-pixel column and summary, detail and subline
 * text in the remaining width. Each value binding reads a property of the row's own DataContext by
 * name. The click command, unlike the rest, comes from the nearest enclosing UserControl's
 * DataContext. Resources looked up during the build are fixed once and not bound.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.ViewModels.Pages;
namespace TrailApp.Views.Pages;
public partial class PlanPage : UserControl
{
    /// <summary>
    /// InitializeComponent loads the page's markup, so resources declared there can be found by the
    /// FindResource calls in BuildPlanRow.
    /// </summary>
    public PlanPage()
    {
        InitializeComponent();
    }

    private Control BuildPlanRow()
    {
        var button = new Button
        {
            Padding = new Thickness(8, 6, 8, 6)
        };
        button.Classes.Add("nav");
        // The row's DataContext is the row item, so the command is taken from the nearest
        // UserControl ancestor's DataContext.Plan instead; if the row sits inside some other
        // UserControl, that one is used.
        button.Bind(Button.CommandProperty, new Binding("DataContext.Plan.OpenEntryCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        // An empty Binding passes the row's whole DataContext as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        // Direct plus Bubble lets EntryMenu run for context requests raised on the button itself
        // and on any element inside it.
        button.AddHandler(ContextRequestedEvent, EntryMenu, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(112, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
            }
        };
        grid.BindClass("declined", new Binding(nameof(PlanRowViewModel.IsDeclined)), null);
        button.Content = grid;

        var timePanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Top
        };
        grid.Children.Add(timePanel);

        var dot = new Ellipse();
        timePanel.Children.Add(dot);
        // If CalendarDot is missing or not a double, the dot keeps its unset size.
        if (this.FindResource("CalendarDot") is double dotSize)
        {
            dot.Width = dotSize;
            dot.Height = dotSize;
        }
        dot.Bind(Shape.FillProperty, new Binding(nameof(PlanRowViewModel.EventColorHex))
        {
            Converter = CalendarBrush.Instance
        });
        dot.Bind(Visual.IsVisibleProperty, new Binding(nameof(PlanRowViewModel.IsEvent)));
        dot.VerticalAlignment = VerticalAlignment.Center;

        var clock = new TextBlock();
        timePanel.Children.Add(clock);
        clock.Classes.Add("muted");
        clock.Classes.Add("figure");
        clock.Bind(TextBlock.TextProperty, new Binding(nameof(PlanRowViewModel.ClockText)));

        var textPanel = new StackPanel
        {
            Spacing = 2
        };
        grid.Children.Add(textPanel);
        Grid.SetColumn(textPanel, 1);

        var summary = new TextBlock();
        textPanel.Children.Add(summary);
        summary.BindClass("declined", new Binding(nameof(PlanRowViewModel.IsDeclined)), null);
        summary.Bind(TextBlock.TextProperty, new Binding(nameof(PlanRowViewModel.Summary)));
        // The as cast yields null when TextBrush is missing or is not a brush.
        summary.Foreground = this.FindResource("TextBrush") as IBrush;
        summary.TextWrapping = TextWrapping.Wrap;

        var detail = new TextBlock();
        textPanel.Children.Add(detail);
        detail.Classes.Add("muted");
        detail.Classes.Add("small");
        detail.Bind(TextBlock.TextProperty, new Binding(nameof(PlanRowViewModel.DetailText)));
        detail.TextWrapping = TextWrapping.Wrap;
        // Hiding the block when DetailText is null or empty keeps an empty line and its 2-pixel
        // spacing out of the stack.
        detail.Bind(Visual.IsVisibleProperty, new Binding(nameof(PlanRowViewModel.DetailText))
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });

        var subline = new TextBlock();
        textPanel.Children.Add(subline);
        subline.Classes.Add("caption");
        subline.Foreground = this.FindResource("WarmBrush") as IBrush;
        subline.Bind(TextBlock.TextProperty, new Binding(nameof(PlanRowViewModel.Subline)));
        // Same rule as the detail line: no Subline text, no line.
        subline.Bind(Visual.IsVisibleProperty, new Binding(nameof(PlanRowViewModel.Subline))
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });

        return button;
    }
}
