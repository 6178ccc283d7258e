/*
 * Builds in code the controls for a month calendar on the plan page. Day cells are bordered
 * buttons that open a day through a command on the page's data context and show a context menu.
 * Header cells show a day label and a dot. Body cells list lines, an optional overflow text and a
 * summary. Span lanes list spans, and two builders return seven-column uniform grids for laying
 * items out by weekday. All bindings resolve against the data context each built control receives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class PlanPage : UserControl
{
    public PlanPage()
    {
        InitializeComponent();
    }

    private Control BuildDayCell()
    {
        var cell = new Border();
        cell.Classes.Add("card");
        // The "!" path negates IsCurrentMonth, so cells from the neighbouring months get the
        // "outside" class.
        cell.BindClass("outside", new Binding("!IsCurrentMonth"), null);
        cell.BindClass("today", new Binding("IsToday"), null);
        cell.Margin = new Thickness(2, 2, 2, 2);
        cell.Padding = new Thickness(0, 0, 0, 0);
        cell.MinHeight = 88;

        var button = new Button();
        cell.Child = button;
        button.Classes.Add("nav");
        button.Padding = new Thickness(0, 0, 0, 0);
        button.VerticalAlignment = VerticalAlignment.Stretch;
        // The cell's own data context is a single day, so the command is found on the DataContext
        // of the nearest ancestor UserControl, and the day's Date is passed as its parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.Plan.OpenDayCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        button.Bind(Button.CommandParameterProperty, new Binding("Date"));
        // Listening for both direct and bubbled ContextRequested events runs DayMenu whether the
        // request starts on the button itself or on a child inside it.
        button.AddHandler(ContextRequestedEvent, DayMenu, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        return cell;
    }

    private static Panel BuildDayGrid()
    {
        var grid = new UniformGrid();
        // Template priority fixes seven columns, one per weekday, while a local value set later
        // still overrides it.
        grid.SetValue(UniformGrid.ColumnsProperty, 7, BindingPriority.Template);
        return grid;
    }

    private static Control BuildHeaderCell()
    {
        var cell = new Border();
        cell.BindClass("outside", new Binding("!IsCurrentMonth"), null);
        cell.Padding = new Thickness(8, 6, 8, 2);

        var row = new StackPanel();
        cell.Child = row;
        row.Orientation = Orientation.Horizontal;
        row.Spacing = 4;

        var dayLabel = new TextBlock();
        row.Children.Add(dayLabel);
        dayLabel.Classes.Add("small");
        dayLabel.FontWeight = FontWeight.SemiBold;
        dayLabel.Bind(TextBlock.TextProperty, new Binding("DayLabel"));

        var dot = new Ellipse();
        row.Children.Add(dot);
        dot.Classes.Add("cellDot");
        dot.Width = 6;
        dot.Height = 6;
        dot.Bind(Shape.FillProperty, dot.GetResourceObservable("AccentBrush"));
        dot.VerticalAlignment = VerticalAlignment.Center;
        // The line count becomes the opacity, so a day with no lines hides the dot and a day with
        // one line shows it fully opaque.
        dot.Bind(OpacityProperty, new Binding("Lines.Count"));

        return cell;
    }

    private static Control BuildSpanLane()
    {
        var lane = new ItemsControl();
        lane.Classes.Add("spanLane");
        lane.Bind(ItemsControl.ItemsSourceProperty, new Binding("Spans"));
        return lane;
    }

    private static Panel BuildLineGrid()
    {
        var grid = new UniformGrid();
        grid.SetValue(UniformGrid.ColumnsProperty, 7, BindingPriority.Template);
        return grid;
    }

    private Control BuildBodyCell()
    {
        var cell = new Border();
        cell.BindClass("outside", new Binding("!IsCurrentMonth"), null);
        cell.Padding = new Thickness(8, 2, 8, 8);

        var stack = new StackPanel();
        cell.Child = stack;
        stack.Spacing = 2;

        var titles = new ItemsControl();
        stack.Children.Add(titles);
        titles.Classes.Add("cellTitles");
        titles.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lines"));
        // Each item in Lines gets its own control tree from BuildMonthLine.
        titles.ItemTemplate = new FuncDataTemplate<MonthLine>((_, _) => BuildMonthLine());

        var more = new TextBlock();
        stack.Children.Add(more);
        more.Classes.Add("caption");
        more.Classes.Add("cellTitles");
        more.Bind(TextBlock.TextProperty, new Binding("MoreText"));
        // The overflow text takes space only when MoreText is neither null nor empty.
        more.Bind(IsVisibleProperty, new Binding("MoreText")
        {
            Converter = StringConverters.IsNotNullOrEmpty
        });

        var summary = new TextBlock();
        stack.Children.Add(summary);
        summary.Classes.Add("caption");
        summary.Classes.Add("cellSummary");
        summary.LetterSpacing = 0;
        summary.TextTrimming = TextTrimming.CharacterEllipsis;
        summary.Bind(TextBlock.TextProperty, new Binding("Summary"));
        // Visibility follows HasSummary rather than the Summary text, and long summaries are cut
        // with an ellipsis.
        summary.Bind(IsVisibleProperty, new Binding("HasSummary"));

        return cell;
    }
}
