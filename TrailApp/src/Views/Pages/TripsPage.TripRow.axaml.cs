/*
 * Builds the clickable row for one trip in code: a button holding a two-column grid with a
 * calendar dot beside a stack of title, time and notes. Every shown value is bound to the row's
 * data context, so one row shape serves any trip item. Clicks go to a command on the enclosing
 * user control's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TrailApp.Views.Pages
{
    public partial class TripsPage : UserControl
    {
        public TripsPage()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private Button BuildTripRow()
        {
            var button = new Button();
            button.Classes.Add("rowButton");
            button.Bind(Button.CommandProperty, new Binding("DataContext.Trips.OpenTripCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // An empty binding passes the row's own data context, the trip, as the command
            // parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());

            var rowGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 8
            };
            // The row grid carries the "declined" class while IsDeclined is true, so styles for
            // that class apply to it.
            rowGrid.BindClass("declined", new Binding("IsDeclined"), null);
            button.Content = rowGrid;

            var dot = new Ellipse();
            rowGrid.Children.Add(dot);
            // The dot is sized from the CalendarDot resource only when it resolves to a double;
            // otherwise the ellipse keeps its default size.
            if (this.TryFindResource("CalendarDot", out var dotSize) && dotSize is double size)
            {
                dot.Width = size;
                dot.Height = size;
            }
            dot.Bind(Shape.FillProperty, new Binding("Calendar") { Converter = CalendarBrush.Instance });
            dot.Bind(Visual.IsVisibleProperty, new Binding("HasCalendar"));
            dot.VerticalAlignment = VerticalAlignment.Top;
            // Top alignment with a 7-unit top margin keeps the dot near the first line instead of
            // centred on a tall, wrapped row.
            dot.Margin = new Thickness(0, 7, 0, 0);

            var details = new StackPanel();
            rowGrid.Children.Add(details);
            // Column 1 is the star column, so the details take whatever width the dot's Auto
            // column leaves.
            Grid.SetColumn(details, 1);
            details.Spacing = 2;

            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 10
            };
            details.Children.Add(headerGrid);

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            headerGrid.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));

            var when = new TextBlock();
            headerGrid.Children.Add(when);
            // The Auto column keeps the time at its natural width while the title wraps in the
            // star column.
            Grid.SetColumn(when, 1);
            when.Classes.Add("caption");
            when.Bind(TextBlock.TextProperty, new Binding("When"));

            var notes = new TextBlock();
            details.Children.Add(notes);
            notes.Classes.Add("muted");
            notes.Classes.Add("small");
            notes.TextWrapping = TextWrapping.Wrap;
            notes.Bind(TextBlock.TextProperty, new Binding("Notes"));
            notes.Bind(Visual.IsVisibleProperty, new Binding("HasNotes"));

            return button;
        }
    }
}
