/*
 * Builds, in code, the row template for the home page's entry list. Each item becomes a stretched
 * button that opens the entry through a command taken from the enclosing page's DataContext, with
 * the item itself as the parameter. Inside, a two-column grid shows a calendar dot and a date
 * label on the left, and the title, detail and due note on the right, all bound by name to the
 * item. Theme values are read from resources each time a row is built, and any missing resource
 * leaves the control's default in place.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class HomePage : UserControl
{
    // Конвертер даты записи в кисть заливки точки календаря.
    private sealed class CalendarBrush : Avalonia.Data.Converters.IValueConverter
    {
        /// <summary>
        /// One shared instance serves every row's dot binding, since the converter holds no state.
        /// </summary>
        public static readonly CalendarBrush Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter,
            System.Globalization.CultureInfo culture) =>
            value is DateTime d ? MainViewModel.CalendarDayBrush(d) : AvaloniaProperty.UnsetValue;

        /// <summary>
        /// The converter is one-way, so converting back always yields UnsetValue.
        /// </summary>
        public object? ConvertBack(object? value, Type targetType, object? parameter,
            System.Globalization.CultureInfo culture) => AvaloniaProperty.UnsetValue;
    }

    public HomePage()
    {
        InitializeComponent();
    }

    // Кисть акцента главной страницы.
    private IBrush BuildAccentBrush()
    {
        var brush = new SolidColorBrush();
        // If the resource is missing or is not a Color, the brush keeps its default colour.
        if (this.FindResource("HomeAccentColor") is Color color)
            brush.Color = color;
        return brush;
    }

    // Шаблон строки списка записей.
    private IDataTemplate BuildEntryTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildEntryButton());

    /// <summary>
    /// Called once per realized item, so each row gets its own controls, with the item as their
    /// DataContext.
    /// </summary>
    private Button BuildEntryButton()
    {
        var button = new Button
        {
            Padding = new Thickness(0, 0, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        button.Classes.Add("nav");
        if (this.FindResource("TextBrush") is IBrush textBrush)
            button.Foreground = textBrush;
        // The row's own DataContext is the entry, so the command is looked up on the nearest
        // UserControl ancestor's DataContext instead.
        button.Bind(Button.CommandProperty, new Binding("DataContext.OpenEntryCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        // An empty binding passes the whole entry object to OpenEntryCommand.
        button.Bind(Button.CommandParameterProperty, new Binding());

        // The date column is fixed at 112 pixels, and the text column takes the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(112, GridUnitType.Pixel),
                new ColumnDefinition(1, GridUnitType.Star),
            },
        };
        if (this.FindResource("TouchTarget") is double touchTarget)
            grid.MinHeight = touchTarget;
        button.Content = grid;

        // Левая колонка: точка календаря и дата.
        var dateColumn = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Top,
        };
        grid.Children.Add(dateColumn);

        var dot = new Ellipse { VerticalAlignment = VerticalAlignment.Center };
        if (this.FindResource("CalendarDot") is double dotSize)
        {
            dot.Width = dotSize;
            dot.Height = dotSize;
        }
        dot.Bind(Shape.FillProperty, new Binding("Date") { Converter = CalendarBrush.Instance });
        // When HasDate is false the dot collapses and only the date label remains.
        dot.Bind(Visual.IsVisibleProperty, new Binding("HasDate"));
        dateColumn.Children.Add(dot);

        var dateText = new TextBlock();
        dateText.Classes.Add("muted");
        dateText.Classes.Add("figure");
        dateText.Bind(TextBlock.TextProperty, new Binding("DateLabel"));
        dateColumn.Children.Add(dateText);

        // Правая колонка: заголовок, подробности и срок.
        var textColumn = new StackPanel { Spacing = 2 };
        // Only the text column is moved, and dateColumn stays in the default column 0.
        Grid.SetColumn(textColumn, 1);
        grid.Children.Add(textColumn);

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        textColumn.Children.Add(title);

        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detail.Classes.Add("muted");
        detail.Classes.Add("small");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // Hiding an empty detail keeps it from adding blank space, including the panel's 2-pixel
        // spacing.
        detail.Bind(Visual.IsVisibleProperty, new Binding("Detail") { Converter = StringConverters.IsNotNullOrEmpty });
        textColumn.Children.Add(detail);

        var dueNote = new TextBlock();
        dueNote.Classes.Add("caption");
        if (this.FindResource("WarmBrush") is IBrush warmBrush)
            dueNote.Foreground = warmBrush;
        dueNote.Bind(TextBlock.TextProperty, new Binding("DueNote"));
        // The due note is shown only when DueNote has text, in the warm brush if that resource
        // exists.
        dueNote.Bind(Visual.IsVisibleProperty, new Binding("DueNote") { Converter = StringConverters.IsNotNullOrEmpty });
        textColumn.Children.Add(dueNote);

        return button;
    }
}
