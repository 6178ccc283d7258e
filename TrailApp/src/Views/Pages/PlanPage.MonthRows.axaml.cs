/*
 * Builds the controls for the plan page's month view in code rather than markup: checklist
 * entries, weekday headers and whole month rows. A month row is a grid that stacks four item lists
 * bound to the same row context, so cell backgrounds, day numbers, span lanes and per-cell markers
 * line up in one seven-column layout. The row's minimum height comes from the page's
 * MonthRowHeight property, so every row follows that one value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.Services;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class PlanPage : UserControl
{
    /// <summary>
    /// Read-only from outside: the setter is private, so only PlanPage can change it.
    /// </summary>
    public static readonly StyledProperty<bool> HScrollInProgressProperty =
        AvaloniaProperty.Register<PlanPage, bool>(nameof(HScrollInProgress));

    /// <summary>
    /// Defaults to five day heights.
    /// </summary>
    public static readonly StyledProperty<double> MonthRowHeightProperty =
        AvaloniaProperty.Register<PlanPage, double>(
            nameof(MonthRowHeight),
            DayHeight * 5);

    public bool HScrollInProgress
    {
        get => GetValue(HScrollInProgressProperty);
        private set => SetValue(HScrollInProgressProperty, value);
    }

    public double MonthRowHeight
    {
        get => GetValue(MonthRowHeightProperty);
        private set => SetValue(MonthRowHeightProperty, value);
    }

    public PlanPage()
    {
        InitializeComponent();
    }

    private static Control BuildChecklistItem()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*")
        };

        var check = new CheckBox();
        // IsDone drives both the check state here and the "done" class on the text below.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDone"));
        check.Bind(InputElement.IsEnabledProperty, new Binding("CanToggle"));
        // Top alignment keeps the box level with the first line when the text wraps to several
        // lines.
        check.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(check);

        var text = new TextBlock();
        Grid.SetColumn(text, 1);
        text.Classes.Add("small");
        text.BindClass("done", new Binding("IsDone"), null);
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.TextWrapping = TextWrapping.Wrap;
        text.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(text);

        return grid;
    }

    private static Panel BuildWeekPanel()
    {
        var panel = new UniformGrid();
        // Template priority sets the seven weekday columns below any local value.
        panel.SetValue(UniformGrid.ColumnsProperty, 7, BindingPriority.Template);
        return panel;
    }

    private static Control BuildWeekdayHeader()
    {
        var header = new TextBlock();
        header.Classes.Add("caption");
        header.HorizontalAlignment = HorizontalAlignment.Center;
        // A binding with no path shows the item itself, so each weekday header displays its data
        // context as is.
        header.Bind(TextBlock.TextProperty, new Binding());
        return header;
    }

    private static Control BuildMonthRow()
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*")
        };
        // Looks up the nearest PlanPage ancestor, so every month row gets the same minimum height
        // from that page.
        grid.Bind(Layoutable.MinHeightProperty, new Binding(nameof(MonthRowHeight))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(PlanPage)
            }
        });

        var backgrounds = new ItemsControl();
        // Spanning all three rows puts the cell backgrounds behind the day numbers, lanes and
        // markers.
        Grid.SetRowSpan(backgrounds, 3);
        backgrounds.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
        backgrounds.ItemsPanel = new FuncTemplate<Panel?>(BuildWeekPanel);
        backgrounds.ItemTemplate = new FuncDataTemplate<MonthCell>((_, _) => BuildMonthCellBackground());
        grid.Children.Add(backgrounds);

        var dayNumbers = new ItemsControl();
        dayNumbers.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
        // Not hit-testable, so pointer input passes through to the background cells underneath.
        dayNumbers.IsHitTestVisible = false;
        dayNumbers.ItemsPanel = new FuncTemplate<Panel?>(BuildDayNumberPanel);
        dayNumbers.ItemTemplate = new FuncDataTemplate<MonthCell>((_, _) => BuildMonthCellDayNumber());
        grid.Children.Add(dayNumbers);

        var lanes = new ItemsControl();
        // Row 1 puts the span lanes under the day numbers in row 0, and their height is sized to
        // their content.
        Grid.SetRow(lanes, 1);
        lanes.Bind(ItemsControl.ItemsSourceProperty, new Binding("Lanes"));
        lanes.Margin = new Thickness(2, 0, 2, 0);
        lanes.ItemTemplate = new FuncDataTemplate<SpanLane>((_, _) => BuildSpanLaneRow());
        grid.Children.Add(lanes);

        var markers = new ItemsControl();
        Grid.SetRow(markers, 2);
        markers.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
        // Also not hit-testable, so clicks in the bottom row reach the background cells.
        markers.IsHitTestVisible = false;
        markers.ItemsPanel = new FuncTemplate<Panel?>(BuildMarkerPanel);
        markers.ItemTemplate = new FuncDataTemplate<MonthCell>((_, _) => BuildMonthCellMarkers());
        grid.Children.Add(markers);

        return grid;
    }
}
