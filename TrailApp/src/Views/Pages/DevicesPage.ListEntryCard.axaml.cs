/*
 * Builds the control tree for one list entry card on the devices page, with each control bound by
 * path to the entry that is its data context. Build_7 wraps three rows in a styled border: a
 * header with colour dot, texts and move buttons, then the label and colour editors, then the flag
 * boxes and the remove button. Localized text and static resources are resolved through the passed
 * service provider and routed through ApplyValue. Move and remove buttons bind their command to
 * the hosting ItemsControl's DataContext and pass the entry itself as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class DevicesPage
{
    private partial class XamlClosure_5
    {
        // Card for one list entry: colour dot with title and note, move buttons,
        // label and colour editors, then the flags and the remove button.
        public static object Build_7(IServiceProvider services)
        {
            // The bottom margin of 8 spaces stacked cards apart, and the "card" class lets shared
            // styles give the border its look.
            var card = new Border { Margin = new Thickness(0, 0, 0, 8) };
            card.Classes.Add("card");

            var body = new StackPanel { Spacing = 6 };
            card.Child = body;

            body.Children.Add(BuildListHeader(services));
            body.Children.Add(BuildListEditors(services));
            body.Children.Add(BuildListFlags(services));
            return card;
        }

        private static Grid BuildListHeader(IServiceProvider services)
        {
            // The middle column is star-sized, so the texts take whatever width the dot and the
            // move buttons leave. This lets a long title wrap instead of pushing the buttons off
            // the card.
            var header = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };

            var dot = new Ellipse();
            ApplyResource(services, dot, Layoutable.WidthProperty, "CalendarDot");
            ApplyResource(services, dot, Layoutable.HeightProperty, "CalendarDot");
            dot.VerticalAlignment = VerticalAlignment.Center;
            // The dot's fill follows the entry's Color.Key through the CalendarBrush converter, so
            // picking another colour in the combo box repaints the dot.
            dot.Bind(Shape.FillProperty, new Binding("Color.Key") { Converter = CalendarBrush.Instance });
            header.Children.Add(dot);

            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(texts, 1);
            header.Children.Add(texts);

            var title = new TextBlock();
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            ApplyResource(services, title, TextBlock.ForegroundProperty, "TextBrush");
            title.TextWrapping = TextWrapping.Wrap;
            texts.Children.Add(title);

            var note = new TextBlock();
            note.Classes.Add("muted");
            note.Classes.Add("small");
            note.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            // When HasSubtitle is false the note is hidden and takes no space, which keeps the
            // title centred beside the dot.
            note.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitle"));
            texts.Children.Add(note);

            var moves = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            Grid.SetColumn(moves, 2);
            // Both move buttons are built the same way and differ only in tooltip key, command
            // name and icon resource.
            moves.Children.Add(BuildMoveButton(services, "processes.edit.moveUp", "MoveUpCommand", "ChevronUpIcon"));
            moves.Children.Add(BuildMoveButton(services, "processes.edit.moveDown", "MoveDownCommand", "ChevronDownIcon"));
            header.Children.Add(moves);

            return header;
        }

        private static Button BuildMoveButton(IServiceProvider services, string tipKey, string command, string iconKey)
        {
            var button = new Button();
            button.Classes.Add("icon");
            ApplyValue(button, ToolTip.TipProperty, new LocExtension(tipKey).ProvideValue(services));
            // A Binding with no path binds to the data context itself, so the command receives the
            // whole entry as its parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());
            // The command is looked up on the ancestor ItemsControl's DataContext rather than on
            // the entry.
            button.Bind(Button.CommandProperty, ListCommand(command));

            var icon = new PathIcon();
            button.Content = icon;
            ApplyResource(services, icon, PathIcon.DataProperty, iconKey);
            return button;
        }

        private static Grid BuildListEditors(IServiceProvider services)
        {
            var editors = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };

            var label = new TextBox();
            label.Bind(TextBox.TextProperty, new Binding("Label"));
            ApplyValue(label, TextBox.PlaceholderTextProperty, new LocExtension("businessLists.labelHint").ProvideValue(services));
            editors.Children.Add(label);

            var color = new ComboBox { MinWidth = 130 };
            Grid.SetColumn(color, 1);
            color.Bind(ItemsControl.ItemsSourceProperty, new Binding("ColorChoices"));
            // The combo box shows a selection only when Color equals one of the items in
            // ColorChoices.
            color.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Color"));
            // The template ignores its arguments and builds each choice's visual with Build_8,
            // using the same service provider.
            color.ItemTemplate = new FuncDataTemplate<ListColorChoice>((_, _) => (Control)Build_8(services));
            editors.Children.Add(color);

            return editors;
        }

        private static WrapPanel BuildListFlags(IServiceProvider services)
        {
            var flags = new WrapPanel { ItemSpacing = 16, LineSpacing = 4 };

            // Each flag box is shown only when its Can… property is true, so entries that cannot
            // be finished or skipped show fewer boxes.
            flags.Children.Add(BuildFlagBox(services, "IsFinished", "businessLists.finished", "CanFinish"));
            flags.Children.Add(BuildFlagBox(services, "Skip", "businessLists.skip", "CanSkip"));

            var remove = new Button();
            ApplyValue(remove, ContentControl.ContentProperty, new LocExtension("processes.edit.remove").ProvideValue(services));
            // The WarmBrush resource colours the remove button's text to set it apart from the
            // other buttons.
            ApplyResource(services, remove, TemplatedControl.ForegroundProperty, "WarmBrush");
            remove.Bind(Button.CommandParameterProperty, new Binding());
            remove.Bind(Button.CommandProperty, ListCommand("RemoveCommand"));
            flags.Children.Add(remove);

            return flags;
        }

        private static CheckBox BuildFlagBox(IServiceProvider services, string checkedPath, string textKey, string visiblePath)
        {
            var box = new CheckBox();
            box.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath));
            ApplyValue(box, ContentControl.ContentProperty, new LocExtension(textKey).ProvideValue(services));
            box.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
            // The TouchTarget resource sets the minimum height, which keeps the check boxes large
            // enough to tap.
            ApplyResource(services, box, Layoutable.MinHeightProperty, "TouchTarget");
            return box;
        }

        // Commands live on the page's list view model, reached through the hosting ItemsControl.
        private static Binding ListCommand(string command) => new($"DataContext.{command}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        };

        /// <summary>
        /// Resolves a static resource by key through the service provider, then applies the result
        /// the same way as localized values.
        /// </summary>
        private static void ApplyResource(IServiceProvider services, AvaloniaObject target, AvaloniaProperty property, string key) =>
            ApplyValue(target, property, new StaticResourceExtension(key).ProvideValue(services));

        private static void ApplyValue(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            // A binding result is attached to the property, and AvaloniaProperty.UnsetValue is
            // skipped so the property keeps its current value. Any other result is set directly.
            if (value is BindingBase binding) target.Bind(property, binding);
            else if (value != AvaloniaProperty.UnsetValue) target.SetValue(property, value);
        }
    }
}
