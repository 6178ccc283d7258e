/*
 * Builds, in code, the visual row for one calendar event: a two-column grid with a colored dot on
 * the left and, on the right, a time line above a wrapping title. Every part is bound by property
 * path, so the row shows whatever object becomes its DataContext and keeps no state of its own.
 * Both methods build the same tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class PlanPage : UserControl
{
    /// <summary>
    /// Each call returns a new Grid because a control can have only one parent, so every item needs
    /// its own row.
    /// </summary>
    private Grid BuildEventRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 6,
            Margin = new Thickness(0, 0, 0, 6),
        };
        // The declined class is on while IsDeclined is true, so styles can change the whole row;
        // the title gets the same class so styles can also target it directly.
        row.BindClass("declined", new Binding("IsDeclined"), null);

        var dot = new Ellipse
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 5, 0, 0),
        };
        // Only a double resource sizes the dot; with any other value, or none, Width and Height
        // stay unset.
        if (this.TryFindResource("CalendarDot", out var dotSize) && dotSize is double size)
        {
            dot.Width = size;
            dot.Height = size;
        }
        dot.Bind(Shape.FillProperty, new Binding("CalendarColor") { Converter = CalendarBrush.Instance });
        // When HasCalendarDot is false the dot is hidden and the Auto column takes no width.
        dot.Bind(Visual.IsVisibleProperty, new Binding("HasCalendarDot"));
        row.Children.Add(dot);

        var text = new StackPanel();
        // Column 1 is the star column, so the text gets the remaining width and long titles wrap
        // instead of widening the row.
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var time = new TextBlock();
        time.Classes.Add("muted");
        time.Classes.Add("small");
        time.Classes.Add("figure");
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        // Hiding the time when TimeText is null or empty leaves no blank line above the title.
        time.Bind(Visual.IsVisibleProperty, new Binding("TimeText") { Converter = StringConverters.IsNotNullOrEmpty });
        text.Children.Add(time);

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Classes.Add("small");
        title.BindClass("declined", new Binding("IsDeclined"), null);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        text.Children.Add(title);

        return row;
    }

    /// <summary>
    /// Builds the same tree as BuildEventRow; a change to one method does not reach the other.
    /// </summary>
    private Grid BuildSecondEventRow()
    {
        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },
            ColumnSpacing = 6,
            Margin = new Thickness(0, 0, 0, 6),
        };
        row.BindClass("declined", new Binding("IsDeclined"), null);

        var dot = new Ellipse
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 5, 0, 0),
        };
        if (this.TryFindResource("CalendarDot", out var dotSize) && dotSize is double size)
        {
            dot.Width = size;
            dot.Height = size;
        }
        dot.Bind(Shape.FillProperty, new Binding("CalendarColor") { Converter = CalendarBrush.Instance });
        dot.Bind(Visual.IsVisibleProperty, new Binding("HasCalendarDot"));
        row.Children.Add(dot);

        var text = new StackPanel();
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var time = new TextBlock();
        time.Classes.Add("muted");
        time.Classes.Add("small");
        time.Classes.Add("figure");
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
        time.Bind(Visual.IsVisibleProperty, new Binding("TimeText") { Converter = StringConverters.IsNotNullOrEmpty });
        text.Children.Add(time);

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Classes.Add("small");
        title.BindClass("declined", new Binding("IsDeclined"), null);
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        text.Children.Add(title);

        return row;
    }
}
