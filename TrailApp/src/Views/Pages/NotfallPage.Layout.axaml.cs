/*
 * Builds the whole page in code: a scrolling overview with two editing sheets stacked on top of it
 * in one Panel. Nearly everything shown is bound by path strings against the page's DataContext.
 * That object is expected to expose the overview's properties and commands, plus the nested
 * "AreaEditor" and "Editor" objects that each sheet reads IsOpen, Save, Cancel and Unsaved from.
 * Captions come from LocExtension keys through SetLocalized, and theme values come from
 * application resources through AppResource. The sheets take their width and placement from two
 * styles that change once an ancestor carries the "compact" class.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class NotfallPage : UserControl
{
    /// <summary>
    /// The tree is built in the constructor, before any DataContext is assigned, so the bindings
    /// stay unresolved until a DataContext arrives.
    /// </summary>
    public NotfallPage()
    {
        BuildLayout();
    }

    private void BuildLayout()
    {
        ((ResourceDictionary)Resources).AddDeferred("AccentBrush", _ => this.FindResource("SheetSelectBrush"));

        // The default sheet is a side panel: 460 wide, pinned to the right edge, with only a left
        // border line.
        Styles.Add(new Style(x => x.OfType<Border>().Class("sheet"))
        {
            Setters =
            {
                new Setter(WidthProperty, 460d),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Right),
                new Setter(Border.BackgroundProperty, AppResource("SurfaceBrush")),
                new Setter(Border.BorderBrushProperty, AppResource("LineStrongBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1, 0, 0, 0)),
            },
        });
        // When any ancestor control has class "compact", the sheet becomes a bottom sheet. Width
        // NaN restores automatic width so it stretches, the 40 top margin leaves a strip of
        // backdrop showing, and the border and rounded corners move to the top. This style is
        // added after the default one, so its setters take precedence where both match.
        Styles.Add(new Style(x => x.Is<Control>().Class("compact").Descendant().OfType<Border>().Class("sheet"))
        {
            Setters =
            {
                new Setter(WidthProperty, double.NaN),
                new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(MarginProperty, new Thickness(0, 40, 0, 0)),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(16, 16, 0, 0)),
            },
        });

        // A Panel draws its children over one another in the order added, so both sheets lie above
        // the overview. Each sheet stays hidden until its editor's IsOpen is true.
        var root = new Panel();
        Content = root;
        root.Children.Add(new ScrollViewer { Content = BuildOverview() });
        root.Children.Add(BuildSheet("AreaEditor", "notfall.area", BuildAreaForm()));
        root.Children.Add(BuildSheet("Editor", "notfall.entry", BuildEntryForm()));
    }

    private StackPanel BuildOverview()
    {
        var heading = new TextBlock();
        heading.Classes.Add("heading");
        SetLocalized(heading, TextBlock.TextProperty, "nav.Notfall");

        var edit = new Button();
        BindTo(edit, ContentControl.ContentProperty, "EditButtonText");
        // The edit button gains the "primary" class only while IsEditing is true.
        edit.BindClass("primary", new Binding("IsEditing"), null!);
        BindTo(edit, Button.CommandProperty, "ToggleEditingCommand");
        BindTo(edit, IsVisibleProperty, "CanEdit");

        var actions = new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 8,
            VerticalAlignment = VerticalAlignment.Top,
            Children = { CommandButton("notfall.print", "PrintCommand"), edit },
        };
        // The header grid is "*,Auto", so the actions sit at their natural width on the right and
        // the texts take the rest.
        Grid.SetColumn(actions, 1);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12,
            Children =
            {
                new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        heading,
                        LocalizedText("notfall.explain", true, "soft"),
                        BoundText("Status", "muted", "small"),
                    },
                },
                actions,
            },
        };

        var empty = LocalizedText("notfall.empty", true, "soft");
        BindTo(empty, IsVisibleProperty, "IsEmpty");

        // Each chip is drawn by the factory, and the ItemsControl hands the chip item to the
        // created view as its DataContext.
        var filters = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
            ItemTemplate = new FuncDataTemplate<NotfallFilterChip>((_, _) => CreateFilterChipView()),
        };
        BindTo(filters, ItemsControl.ItemsSourceProperty, "Filters");
        var segments = new Border { HorizontalAlignment = HorizontalAlignment.Stretch, Child = filters };
        segments.Classes.Add("segments");
        BindTo(segments, IsVisibleProperty, "HasFilters");

        // Adding an area and the whole find card are shown only in editing mode.
        var addArea = CommandButton("notfall.newArea", "NewAreaCommand");
        BindTo(addArea, IsVisibleProperty, "IsEditing");
        addArea.HorizontalAlignment = HorizontalAlignment.Left;

        var sections = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<NotfallSectionView>((_, _) => CreateSectionView()),
        };
        BindTo(sections, ItemsControl.ItemsSourceProperty, "Sections");

        var find = CommandButton("notfall.find", "FindInFolderCommand");
        find.HorizontalAlignment = HorizontalAlignment.Left;

        var found = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<NotfallFound>((_, _) => CreateFoundView()),
        };
        BindTo(found, ItemsControl.ItemsSourceProperty, "Found");

        var take = CommandButton("notfall.take", "TakeFoundCommand", "primary");
        BindTo(take, IsVisibleProperty, "HasFound");
        take.HorizontalAlignment = HorizontalAlignment.Left;

        var findCard = new Border
        {
            Child = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    LocalizedText("notfall.findTitle", false, "title"),
                    LocalizedText("notfall.findExplain", true, "soft"),
                    find,
                    found,
                    take,
                },
            },
        };
        findCard.Classes.Add("card");
        BindTo(findCard, IsVisibleProperty, "IsEditing");

        var content = new StackPanel
        {
            Children =
            {
                header,
                empty,
                segments,
                addArea,
                sections,
                findCard,
                BoundText("SheetText", "soft"),
            },
        };
        // If the resource is missing or not a Thickness, the StackPanel keeps its default margin.
        // A missing "GapLarge" likewise leaves the spacing at its default.
        if (AppResource("PagePadding") is Thickness padding)
        {
            content.Margin = padding;
        }
        if (AppResource("GapLarge") is double gap)
        {
            content.Spacing = gap;
        }
        return content;
    }

    /// <summary>
    /// The editor argument is a path prefix on the page DataContext. For example, "AreaEditor"
    /// yields "AreaEditor.IsOpen", "AreaEditor.SaveCommand" and "AreaEditor.CancelCommand". This is
    /// how one builder serves both sheets.
    /// </summary>
    private static Panel BuildSheet(string editor, string titleKey, Control form)
    {
        var overlay = new Panel();
        BindTo(overlay, IsVisibleProperty, editor + ".IsOpen");
        // A semi-transparent black backdrop fills the overlay behind the sheet and covers the
        // overview.
        overlay.Children.Add(new Border { Background = new ImmutableSolidColorBrush(0x99000000) });

        var title = LocalizedText(titleKey, false, "title");
        // Columns "Auto,*,Auto" put cancel at the left, the title centred in the star column and
        // save at the right.
        Grid.SetColumn(title, 1);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        title.VerticalAlignment = VerticalAlignment.Center;

        var save = CommandButton("sheet.save", editor + ".SaveCommand", "primary");
        Grid.SetColumn(save, 2);

        var header = new Border
        {
            BorderBrush = AppResource("LineBrush") as IBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(16, 12, 16, 12),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 8,
                Children = { CommandButton("sheet.cancel", editor + ".CancelCommand"), title, save },
            },
        };
        // In a DockPanel the header and the unsaved prompt stack at the top in the order added.
        // The last child, the scrolling form, fills the remaining height.
        DockPanel.SetDock(header, Dock.Top);

        var unsaved = new UnsavedQuestion();
        DockPanel.SetDock(unsaved, Dock.Top);
        // The prompt's own bindings resolve against the editor's Unsaved object, not the page's
        // DataContext.
        BindTo(unsaved, DataContextProperty, editor + ".Unsaved");

        var sheet = new Border
        {
            Child = new DockPanel
            {
                Children = { header, unsaved, new ScrollViewer { Content = form } },
            },
        };
        sheet.Classes.Add("sheet");
        overlay.Children.Add(sheet);
        return overlay;
    }

    private StackPanel BuildAreaForm()
    {
        const string editor = "AreaEditor";

        var delete = CommandButton("notfall.deleteArea", editor + ".DeleteCommand");
        // A leading "!" negates the bound boolean, so delete is hidden while the item is new.
        BindTo(delete, IsVisibleProperty, "!" + editor + ".IsNew");
        delete.Margin = new Thickness(0, 12, 0, 0);

        return new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 8,
            Children =
            {
                LocalizedText("notfall.areaExplain", true, "soft"),
                LocalizedText("notfall.title", false, "muted", "small"),
                BoundTextBox(editor + ".Title"),
                LocalizedText("notfall.after", false, "muted", "small"),
                Choice(editor + ".Choices", editor + ".After", CreatePositionChoiceView),
                Warm(BoundText(editor + ".Message")),
                delete,
            },
        };
    }

    private StackPanel BuildEntryForm()
    {
        const string editor = "Editor";

        // The text box is multi-line: Return inserts a line break, and content wraps and starts at
        // the top.
        var text = BoundTextBox(editor + ".Text");
        text.AcceptsReturn = true;
        text.TextWrapping = TextWrapping.Wrap;
        text.MinHeight = 90;
        text.VerticalContentAlignment = VerticalAlignment.Top;

        var original = BoundTextBox(editor + ".Location");
        SetLocalized(original, TextBox.PlaceholderTextProperty, "notfall.originalHint");

        // Deleting takes two steps. AskDeleteCommand should raise IsConfirmingDelete, which
        // reveals the confirm row and its DeleteCommand button.
        var delete = CommandButton("notfall.delete", editor + ".AskDeleteCommand");
        BindTo(delete, IsVisibleProperty, "!" + editor + ".IsNew");
        delete.Margin = new Thickness(0, 12, 0, 0);

        var confirmText = Warm(LocalizedText("notfall.deleteConfirm", false));
        confirmText.VerticalAlignment = VerticalAlignment.Center;
        var confirm = new WrapPanel
        {
            ItemSpacing = 8,
            LineSpacing = 8,
            Children = { confirmText, CommandButton("notfall.deleteYes", editor + ".DeleteCommand") },
        };
        BindTo(confirm, IsVisibleProperty, editor + ".IsConfirmingDelete");

        return new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 8,
            Children =
            {
                LocalizedText("notfall.sectionLabel", false, "muted", "small"),
                Choice(editor + ".Choices", editor + ".Area", CreateAreaChoiceView),
                LocalizedText("notfall.title", false, "muted", "small"),
                BoundTextBox(editor + ".Title"),
                LocalizedText("notfall.text", false, "muted", "small"),
                text,
                LocalizedText("notfall.phone", false, "muted", "small"),
                BoundTextBox(editor + ".Phone"),
                LocalizedText("notfall.email", false, "muted", "small"),
                BoundTextBox(editor + ".Email"),
                LocalizedText("notfall.original", false, "muted", "small"),
                original,
                LocalizedText("notfall.noSecrets", true, "muted", "small"),
                Warm(BoundText(editor + ".Message")),
                delete,
                confirm,
            },
        };
    }

    /// <summary>
    /// Items and the selection are both bound to paths, so choosing an entry writes back into the
    /// editor. The factory is called once per item view, and the item becomes that view's
    /// DataContext.
    /// </summary>
    private static ComboBox Choice(string itemsPath, string selectedPath, Func<Control> createItem)
    {
        var combo = new ComboBox();
        BindTo(combo, ItemsControl.ItemsSourceProperty, itemsPath);
        BindTo(combo, SelectingItemsControl.SelectedItemProperty, selectedPath);
        combo.HorizontalAlignment = HorizontalAlignment.Stretch;
        combo.ItemTemplate = new FuncDataTemplate<NotfallAreaChoice>((_, _) => createItem());
        return combo;
    }

    private static Button CommandButton(string key, string commandPath, params string[] classes)
    {
        var button = new Button();
        // An empty classes array adds no classes.
        button.Classes.AddRange(classes);
        SetLocalized(button, ContentControl.ContentProperty, key);
        BindTo(button, Button.CommandProperty, commandPath);
        return button;
    }

    private static TextBox BoundTextBox(string path)
    {
        var box = new TextBox();
        BindTo(box, TextBox.TextProperty, path);
        return box;
    }

    private static TextBlock LocalizedText(string key, bool wrap, params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        if (wrap)
        {
            text.TextWrapping = TextWrapping.Wrap;
        }
        SetLocalized(text, TextBlock.TextProperty, key);
        return text;
    }

    /// <summary>
    /// The text hides whenever the bound string is null or empty, so an empty Status or Message
    /// shows nothing.
    /// </summary>
    private static TextBlock BoundText(string path, params string[] classes)
    {
        var text = new TextBlock();
        text.Classes.AddRange(classes);
        text.TextWrapping = TextWrapping.Wrap;
        BindTo(text, TextBlock.TextProperty, path);
        BindTo(text, IsVisibleProperty, path, StringConverters.IsNotNullOrEmpty);
        return text;
    }

    private static TextBlock Warm(TextBlock text)
    {
        // If "WarmBrush" is missing or not a brush, the text keeps its inherited foreground.
        if (AppResource("WarmBrush") is IBrush warm)
        {
            text.Foreground = warm;
        }
        return text;
    }

    private static void BindTo(AvaloniaObject target, AvaloniaProperty property, string path, IValueConverter? converter = null)
    {
        // The binding has no explicit source, so it resolves against the target's DataContext,
        // which is normally inherited from the page.
        target.Bind(property, new Binding(path) { Converter = converter });
    }

    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The markup extension is called directly with no service provider. A binding result is
        // attached so it can keep updating, and any other result is written once as a fixed value.
        var value = new LocExtension(key).ProvideValue(null!);
        if (value is BindingBase binding)
        {
            target.Bind(property, binding);
        }
        else
        {
            target.SetValue(property, value);
        }
    }

    /// <summary>
    /// The lookup uses the application's current theme variant. It yields null when there is no
    /// application or no such key, which is why every caller tests the result's type before using
    /// it.
    /// </summary>
    private static object? AppResource(string key) =>
        Application.Current is { } app && app.TryGetResource(key, app.ActualThemeVariant, out var value) ? value : null;
}
