using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.Localization;

namespace TrailApp.Views.Pages;

public partial class TripView : UserControl
{
    private Control BuildLineTemplate(IServiceProvider services)
    {
        var root = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto")
        };

        var lineButton = new Button { Classes = { "line" } };
        lineButton.BindClass("untaken", new Binding("IsUntaken"), null);
        lineButton.BindClass("marker", new Binding("IsMarker"), null);
        lineButton.Bind(Button.CommandProperty, ViewModelBinding("Trips.ToggleLineCommand"));
        lineButton.Bind(Button.CommandParameterProperty, new Binding());
        root.Children.Add(lineButton);

        var lineGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            ColumnSpacing = 12,
            MinHeight = 32
        };
        lineButton.Content = lineGrid;

        var timeText = new TextBlock { Classes = { "lineTime", "muted", "figure" } };
        timeText.Bind(TextBlock.TextProperty, new Binding("Time"));
        lineGrid.Children.Add(timeText);

        var kindSlot = new Panel { Classes = { "lineKindSlot" } };
        Grid.SetColumn(kindSlot, 1);
        var kindText = new TextBlock { Classes = { "small" } };
        kindText.Bind(TextBlock.TextProperty, new Binding("KindLabel"));
        kindSlot.Children.Add(new Border
        {
            Classes = { "lineKind" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = kindText
        });
        lineGrid.Children.Add(kindSlot);

        var textStack = new StackPanel { Spacing = 2 };
        Grid.SetColumn(textStack, 2);

        var titleText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
        titleText.BindClass("link", new Binding("IsLink"), null);
        textStack.Children.Add(titleText);

        var noteText = new TextBlock
        {
            Classes = { "muted", "small" },
            TextWrapping = TextWrapping.Wrap
        };
        noteText.Bind(TextBlock.TextProperty, new Binding("Note"));
        noteText.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
        textStack.Children.Add(noteText);

        lineGrid.Children.Add(textStack);

        var distanceText = new TextBlock
        {
            Classes = { "small", "figure", "soft" },
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(distanceText, 3);
        distanceText.Bind(TextBlock.TextProperty, new Binding("Distance"));
        distanceText.Bind(Visual.IsVisibleProperty, new Binding("HasDistance"));
        lineGrid.Children.Add(distanceText);

        var editButton = new Button
        {
            Classes = { "icon" },
            VerticalAlignment = VerticalAlignment.Top,
            Content = new PathIcon
            {
                Data = this.FindResource("PencilIcon") as Geometry,
                Width = 13,
                Height = 13
            }
        };
        Grid.SetColumn(editButton, 1);
        var editTip = new LocExtension("trips.editLine").ProvideValue(services);
        if (editTip is BindingBase editTipBinding)
            editButton.Bind(ToolTip.TipProperty, editTipBinding);
        else
            ToolTip.SetTip(editButton, editTip);
        editButton.Bind(Visual.IsVisibleProperty, ViewModelBinding("Trips.CanEdit"));
        editButton.Bind(Button.CommandProperty, ViewModelBinding("Trips.EditLineCommand"));
        editButton.Bind(Button.CommandParameterProperty, new Binding());
        root.Children.Add(editButton);

        return root;
    }

    private static Binding ViewModelBinding(string path) => new Binding("DataContext." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(UserControl)
        }
    };
}
