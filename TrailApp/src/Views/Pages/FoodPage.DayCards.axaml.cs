/*
 * Builds the Food page's summary rows, week layout and day cards in code. Each builder returns a
 * new tree whose bindings resolve against whichever item becomes its DataContext, so one builder
 * serves every row or day. Day cards reach the page view model through FromPage, and get localized
 * tips and shared resources from the service provider passed in.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using TrailApp.Localization;
using TrailApp.ViewModels;
using TrailData;
using TrailData.Food;
using TrailEngine;

namespace TrailApp.Views.Pages;

public partial class FoodPage : UserControl
{
    public FoodPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The name column takes the leftover width and the other two size to their content. The amount
    /// is at least 70 wide and right-aligned, so figures line up across rows.
    /// </summary>
    private static Control BuildSummaryRow()
    {
        var row = new StackPanel { Margin = new Thickness(0, 3, 0, 3) };

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 12
        };

        var name = new TextBlock();
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        header.Children.Add(name);

        var detail = new TextBlock();
        Grid.SetColumn(detail, 1);
        detail.Classes.Add("soft");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        header.Children.Add(detail);

        var amount = new TextBlock();
        Grid.SetColumn(amount, 2);
        // The foreground follows the AccentBrush resource, so it updates when that resource
        // changes.
        amount.Bind(TextBlock.ForegroundProperty, amount.GetResourceObservable("AccentBrush"));
        amount.Bind(TextBlock.TextProperty, new Binding("Amount"));
        amount.MinWidth = 70;
        amount.TextAlignment = TextAlignment.Right;
        header.Children.Add(amount);

        row.Children.Add(header);

        var note = new TextBlock();
        note.Classes.Add("muted");
        note.Classes.Add("small");
        note.TextWrapping = TextWrapping.Wrap;
        note.Bind(TextBlock.TextProperty, new Binding("Note"));
        // The note is hidden while HasNote is false, so rows without a note take no extra height.
        note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        row.Children.Add(note);

        return row;
    }

    private static Panel BuildWeekPanel()
    {
        var week = new DayColumns();
        // These values are set at Template priority rather than as local values, so a local value
        // applied later still wins.
        week.SetValue(DayColumns.NarrowestProperty, 140d, BindingPriority.Template);
        week.SetValue(DayColumns.SpacingProperty, 10d, BindingPriority.Template);
        return week;
    }

    private static Control BuildDayCard(IServiceProvider services)
    {
        var card = new Border();
        card.Classes.Add("day");
        // The today class is added or removed as the day's IsToday changes, which lets styles
        // highlight the current day.
        card.BindClass("today", new Binding("IsToday"), null);

        var body = new StackPanel { Spacing = 8 };
        card.Child = body;

        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

        var label = new TextBlock();
        label.Classes.Add("dayLabel");
        label.VerticalAlignment = VerticalAlignment.Center;
        label.FontWeight = FontWeight.SemiBold;
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        header.Children.Add(label);

        var add = new Button();
        Grid.SetColumn(add, 1);
        add.Classes.Add("icon");
        SetTip(add, new LocExtension("food.addToDay").ProvideValue(services));
        // The card's DataContext is the day, so the command comes from the page view model, and
        // the empty binding passes the day itself as the parameter.
        add.Bind(Button.CommandProperty, FromPage("Food.Planner.AddToDayCommand"));
        add.Bind(Button.CommandParameterProperty, new Binding());
        add.Bind(Visual.IsVisibleProperty, FromPage("Food.CanEdit"));
        add.Content = new PathIcon
        {
            Data = new StaticResourceExtension("PlusIcon").ProvideValue(services) as Geometry,
            Width = 14,
            Height = 14
        };
        header.Children.Add(add);

        body.Children.Add(header);

        var entries = new ItemsControl();
        entries.Bind(ItemsControl.ItemsSourceProperty, new Binding("Entries"));
        entries.ItemTemplate = new StaticResourceExtension("PlanEntry").ProvideValue(services) as IDataTemplate;
        // A factory is used so that each card's ItemsControl gets its own panel instance.
        entries.ItemsPanel = new FuncTemplate<Panel?>(() => BuildDayEntriesPanel(services));
        body.Children.Add(entries);

        return card;
    }

    /// <summary>
    /// Binds to the DataContext of the nearest UserControl ancestor, which reaches the page view
    /// model from inside day templates. Any UserControl nested between the card and the page would
    /// be found first.
    /// </summary>
    private static Binding FromPage(string path) => new("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };

    private static void SetTip(Control control, object? tip)
    {
        // A binding is attached so the tip follows its source. Any other value is set directly.
        if (tip is BindingBase binding)
            control.Bind(ToolTip.TipProperty, binding);
        else
            ToolTip.SetTip(control, tip);
    }
}
