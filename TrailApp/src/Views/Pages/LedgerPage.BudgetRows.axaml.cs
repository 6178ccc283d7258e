/*
 * Builds, in code rather than markup, the visual tree for one ledger row and for each month cell
 * inside it. The row is a Border around a five-column grid: the label fills column 0, an
 * ItemsControl of cells sits in column 1, and three fixed-width figures fill columns 2 to 4. Every
 * value and most style classes come from bindings to the row's data context by property name, so
 * the row object must expose Label, Indent, Cells, Total, Average, Remaining and the boolean
 * flags.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class LedgerPage : UserControl
{
    /// <summary>
    /// Builds one ledger row: the label, the month cells, and the three
    /// right-hand figure columns.
    /// </summary>
    private static class RowTemplates
    {
        public static Control BuildRow()
        {
            var row = new Border();
            // With a null converter the class is present only while IsTotal is true, so styling
            // follows the data with no event handling.
            row.BindClass("totalLine", new Binding("IsTotal"), null);

            // Only column 0 is star-sized, so the label takes the leftover width and trims; with
            // 12 cells, column 1 is 12 × 68 = 816 wide and the figures add 3 × 90 = 270.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto"),
                MinHeight = 32
            };
            row.Child = grid;

            var labelHost = new Border();
            labelHost.Classes.Add("rowLabel");
            grid.Children.Add(labelHost);

            var label = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // Indent must convert to a Thickness for this margin to apply.
            label.Bind(Layoutable.MarginProperty, new Binding("Indent"));
            label.BindClass("group", new Binding("IsGroup"), null);
            label.BindClass("title", new Binding("IsTotal"), null);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            labelHost.Child = label;

            // The template ignores its item argument; each built cell binds against its own data
            // context, which the ItemsControl sets to that BudgetCell.
            var cells = new ItemsControl
            {
                ItemsPanel = new FuncTemplate<Panel>(BuildCellsPanel),
                ItemTemplate = new FuncDataTemplate<BudgetCell>((_, _) => BuildCell())
            };
            Grid.SetColumn(cells, 1);
            cells.Bind(ItemsControl.ItemsSourceProperty, new Binding("Cells"));
            grid.Children.Add(cells);

            var total = Figure(2, "figure", "small");
            total.BindClass("group", new Binding("IsGroup"), null);
            total.Bind(TextBlock.TextProperty, new Binding("Total"));
            grid.Children.Add(total);

            var average = Figure(3, "figure", "small", "soft");
            average.Bind(TextBlock.TextProperty, new Binding("Average"));
            grid.Children.Add(average);

            var remaining = Figure(4, "figure", "small");
            remaining.BindClass("negative", new Binding("IsRemainingNegative"), null);
            remaining.Bind(TextBlock.TextProperty, new Binding("Remaining"));
            grid.Children.Add(remaining);

            return row;
        }

        public static Panel BuildCellsPanel()
        {
            return new StackPanel { Orientation = Orientation.Horizontal };
        }

        public static Control BuildCell()
        {
            // The 68 width minus 8 right padding leaves 60 for right-aligned text, so digits line
            // up in a column across rows.
            var cell = new Border
            {
                Width = 68,
                Padding = new Thickness(0, 0, 8, 0)
            };
            cell.BindClass("closed", new Binding("IsClosed"), null);

            var text = new TextBlock
            {
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            text.Classes.Add("figure");
            text.Classes.Add("small");
            text.BindClass("negative", new Binding("IsNegative"), null);
            text.Bind(TextBlock.TextProperty, new Binding("Display"));
            cell.Child = text;

            return cell;
        }

        /// <summary>
        /// Each row owns a separate grid, so Auto columns would size per row; the fixed 90 width
        /// keeps the figure columns aligned down the list.
        /// </summary>
        private static TextBlock Figure(int column, params string[] classes)
        {
            var figure = new TextBlock
            {
                Width = 90,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(figure, column);
            foreach (var name in classes)
            {
                figure.Classes.Add(name);
            }

            return figure;
        }
    }
}
