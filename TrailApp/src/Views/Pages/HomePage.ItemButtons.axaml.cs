/*
 * Builds the list-row buttons for agenda and shopping items in code. Both builders start from
 * CreateNavButton, which sets the shared styling and wires the click command. They then fill the
 * button with text blocks bound to properties of the item in the button's DataContext. Colours and
 * minimum height come from named resources through BindResource, so they follow resource changes
 * made after the control is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TrailApp.Views.Pages;

public partial class HomePage
{
    internal static Control BuildAgendaItemButton()
    {
        // Left content alignment keeps the wrapped title and the detail row against the left edge
        // instead of centred.
        var button = CreateNavButton(HorizontalAlignment.Left, "OpenAgendaItemCommand");

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var meta = new TextBlock();
        meta.Classes.Add("muted");
        meta.Classes.Add("small");
        meta.Bind(TextBlock.TextProperty, new Binding("Meta"));

        var time = new TextBlock();
        time.Classes.Add("muted");
        time.Classes.Add("small");
        time.Bind(TextBlock.TextProperty, new Binding("TimeText"));

        var remind = new TextBlock();
        remind.Classes.Add("caption");
        // The foreground is bound to a resource rather than set once, so a changed WarmBrush
        // recolours the reminder.
        BindResource(remind, TextBlock.ForegroundProperty, "WarmBrush");
        remind.Bind(TextBlock.TextProperty, new Binding("Remind"));

        var details = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
        };
        details.Children.Add(meta);
        details.Children.Add(time);
        details.Children.Add(remind);

        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(title);
        content.Children.Add(details);

        button.Content = content;
        return button;
    }

    internal static Control BuildShoppingItemButton()
    {
        // Stretch lets the header grid fill the button width, so the quantity column sits at the
        // right edge.
        var button = CreateNavButton(HorizontalAlignment.Stretch, "OpenShoppingItemCommand");

        // With "*,Auto", the quantity takes only the width it needs and the title gets the rest,
        // trimmed with an ellipsis when too long.
        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
        };

        var title = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis };
        BindResource(title, TextBlock.ForegroundProperty, "ShoppingAccentBrush");
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        header.Children.Add(title);

        var figure = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(figure, 1);
        figure.Classes.Add("muted");
        figure.Classes.Add("small");
        figure.Classes.Add("figure");
        figure.Bind(TextBlock.TextProperty, new Binding("QuantityText"));
        header.Children.Add(figure);

        // Wrapping combined with MaxLines caps the note at two lines, with an ellipsis on the last
        // line when text is cut.
        var note = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        note.Classes.Add("muted");
        note.Classes.Add("small");
        note.Bind(TextBlock.TextProperty, new Binding("Note"));

        var content = new StackPanel { Spacing = 2 };
        content.Children.Add(header);
        content.Children.Add(note);

        button.Content = content;
        return button;
    }

    private static Button CreateNavButton(HorizontalAlignment contentAlignment, string commandName)
    {
        var button = new Button
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 0, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = contentAlignment,
        };
        button.Classes.Add("nav");
        BindResource(button, TemplatedControl.ForegroundProperty, "TextBrush");
        BindResource(button, Layoutable.MinHeightProperty, "TouchTarget");
        // The command is read from the DataContext of the nearest UserControl ancestor, because
        // the button's own DataContext is the item. Until the button sits under a UserControl, the
        // binding finds no source and Command stays unset.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        });
        // An empty binding passes the item itself as the command parameter, so the shared command
        // knows which row was clicked.
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// GetResourceObservable resolves the key through the control's resource scopes and pushes a
    /// new value whenever that resource changes.
    /// </summary>
    private static void BindResource(Control control, AvaloniaProperty property, string key) =>
        control.Bind(property, control.GetResourceObservable(key));
}
