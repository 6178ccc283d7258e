/*
 * Builds the shopping-list page in code: it registers local styles, then assembles a scrolling
 * stack of controls whose text, items, commands and visibility bind by path to members under
 * Shell.Shopping on the DataContext. Boolean bindings decide which section shows, so the list
 * chips, the list editor card, the selected list with its delete confirmation, and the reminder
 * controls appear or hide as those flags change. Static helpers make classed text blocks and
 * localized command buttons, build plain or string-emptiness bindings, and look up application
 * resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class ShoppingListsView : UserControl
{
    public ShoppingListsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Resource values are fetched once here and stored in the setters, so later changes to those
    /// application resources do not reach these styles.
    /// </summary>
    private void InitializeComponent()
    {
        Styles.Add(new Style(x => x.OfType<Border>().Class("listChips").Descendant().OfType<Button>())
        {
            Setters = { new Setter(Layoutable.MinHeightProperty, Resource("TouchTarget")) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("doneItem"))
        {
            Setters =
            {
                new Setter(TextBlock.ForegroundProperty, Resource("TextMutedBrush")),
                new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Strikethrough)
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("shoppingRow"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, Resource("SurfaceBrush")),
                new Setter(Border.CornerRadiusProperty, Resource("CardRadius")),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 4, 12, 4)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 6)),
                new Setter(Layoutable.MinHeightProperty, Resource("RowHeight"))
            }
        });

        var page = new ScrollViewer { Margin = new Thickness(0, 14, 0, 0) };
        page.Bind(Visual.IsVisibleProperty, Path("Shell.IsShoppingOpen"));
        Content = page;

        var root = new StackPanel { Spacing = 12, Margin = new Thickness(0, 0, 0, 24) };
        page.Content = root;

        root.Children.Add(CreateListChips());
        root.Children.Add(CreateListEditor());

        var message = CreateText("muted");
        message.TextWrapping = TextWrapping.Wrap;
        message.Bind(TextBlock.TextProperty, Path("Shell.Shopping.ListMessage"));
        message.Bind(Visual.IsVisibleProperty, NotEmpty("Shell.Shopping.ListMessage"));
        root.Children.Add(message);

        root.Children.Add(CreateSelectedList());
    }

    /// <summary>
    /// The chips scroll sideways only and are hidden while a list is being edited; the leading "!"
    /// in the binding path negates the boolean.
    /// </summary>
    private Control CreateListChips()
    {
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        scroller.Bind(Visual.IsVisibleProperty, Path("!Shell.Shopping.IsEditingList"));

        // Each chip's content comes from CreateListChoiceItem for a ShoppingListChoice item; the
        // template ignores both of its arguments.
        var chips = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(CreateListChipsPanel),
            ItemTemplate = new FuncDataTemplate<ShoppingListChoice>((_, _) => CreateListChoiceItem())
        };
        chips.Bind(ItemsControl.ItemsSourceProperty, Path("Shell.Shopping.ListChoices"));
        scroller.Content = chips;

        return scroller;
    }

    private Control CreateListEditor()
    {
        var card = new Border();
        card.Classes.Add("card");
        // The card stays visible while IsListEditorOpen is true.
        card.Bind(Visual.IsVisibleProperty, Path("Shell.Shopping.IsListEditorOpen"));

        var form = new StackPanel { Spacing = 8 };
        card.Child = form;

        // The two titles bind to IsNewList and its negation, so exactly one of them is visible at
        // a time.
        var newTitle = CreateText("title");
        Localize(newTitle, TextBlock.TextProperty, "shopping.newList");
        newTitle.Bind(Visual.IsVisibleProperty, Path("Shell.Shopping.IsNewList"));
        form.Children.Add(newTitle);

        var editTitle = CreateText("title");
        Localize(editTitle, TextBlock.TextProperty, "shopping.editList");
        editTitle.Bind(Visual.IsVisibleProperty, Path("!Shell.Shopping.IsNewList"));
        form.Children.Add(editTitle);

        var sellerLabel = CreateText("muted", "small");
        Localize(sellerLabel, TextBlock.TextProperty, "shopping.seller");
        form.Children.Add(sellerLabel);

        // ContainsOrdinal matches an ordinal substring regardless of case, so typing "mar" offers
        // a seller named "Farmers Market".
        var seller = new AutoCompleteBox { FilterMode = AutoCompleteFilterMode.ContainsOrdinal };
        seller.Bind(AutoCompleteBox.TextProperty, Path("Shell.Shopping.EditSellerName"));
        seller.Bind(AutoCompleteBox.ItemsSourceProperty, Path("Shell.Shopping.SellerSuggestions"));
        SetResource(seller, Layoutable.MinHeightProperty, "TouchTarget");
        form.Children.Add(seller);

        var nameLabel = CreateText("muted", "small");
        Localize(nameLabel, TextBlock.TextProperty, "shopping.listName");
        form.Children.Add(nameLabel);

        var listName = new TextBox();
        listName.Bind(TextBox.TextProperty, Path("Shell.Shopping.EditListName"));
        // The placeholder mirrors the seller name, so an empty list name shows the seller as its
        // hint.
        listName.Bind(TextBox.PlaceholderTextProperty, Path("Shell.Shopping.EditSellerName"));
        form.Children.Add(listName);

        var buttons = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
        buttons.Children.Add(CreateButton("sheet.save", "Shell.Shopping.SaveListCommand", "primary"));
        buttons.Children.Add(CreateButton("sheet.cancel", "Shell.Shopping.CancelListEditCommand"));
        form.Children.Add(buttons);

        return card;
    }

    /// <summary>
    /// The selected-list panel only appears when HasSelectedList is true; its add row and action
    /// buttons additionally need CanEditItems.
    /// </summary>
    private Control CreateSelectedList()
    {
        var panel = new StackPanel { Spacing = 10 };
        panel.Bind(Visual.IsVisibleProperty, Path("Shell.Shopping.HasSelectedList"));

        // "*,Auto" lets the product box take the leftover width while the add button keeps its
        // natural size in column 1.
        var addRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8
        };
        addRow.Bind(Visual.IsVisibleProperty, Path("Shell.Shopping.CanEditItems"));

        // Suggestions use ProductPickItem.Filter and start after the first typed character,
        // because MinimumPrefixLength is 1.
        var product = new AutoCompleteBox
        {
            FilterMode = AutoCompleteFilterMode.Custom,
            ItemFilter = ProductPickItem.Filter,
            MinimumPrefixLength = 1,
            ItemTemplate = new FuncDataTemplate<ProductPickItem>((_, _) => CreateProductPickItem())
        };
        product.Bind(AutoCompleteBox.TextProperty, Path("Shell.Shopping.NewItemText"));
        product.Bind(AutoCompleteBox.SelectedItemProperty, Path("Shell.Shopping.SelectedProduct"));
        Localize(product, AutoCompleteBox.PlaceholderTextProperty, "shopping.addPlaceholder");
        SetResource(product, Layoutable.MinHeightProperty, "TouchTarget");
        product.Bind(AutoCompleteBox.ItemsSourceProperty, Path("Shell.Shopping.ProductSuggestions"));
        addRow.Children.Add(product);

        var add = CreateButton("shopping.add", "Shell.Shopping.AddItemCommand", "primary");
        Grid.SetColumn(add, 1);
        addRow.Children.Add(add);
        panel.Children.Add(addRow);

        var summary = CreateText("soft");
        summary.TextWrapping = TextWrapping.Wrap;
        summary.Bind(TextBlock.TextProperty, Path("Shell.Shopping.ListSummary"));
        summary.Bind(Visual.IsVisibleProperty, NotEmpty("Shell.Shopping.ListSummary"));
        panel.Children.Add(summary);

        var lines = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<ShoppingLineRow>((_, _) => CreateShoppingLineItem())
        };
        lines.Bind(ItemsControl.ItemsSourceProperty, Path("Shell.Shopping.Lines"));
        panel.Children.Add(lines);

        var warning = CreateText("muted", "small");
        warning.TextWrapping = TextWrapping.Wrap;
        SetResource(warning, TextBlock.ForegroundProperty, "WarmBrush");
        warning.Bind(TextBlock.TextProperty, Path("Shell.Shopping.WarningText"));
        warning.Bind(Visual.IsVisibleProperty, NotEmpty("Shell.Shopping.WarningText"));
        panel.Children.Add(warning);

        var actions = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
        actions.Bind(Visual.IsVisibleProperty, Path("Shell.Shopping.CanEditItems"));

        var purchase = CreateButton("shopping.makePurchase", "Shell.Shopping.MakePurchaseCommand", "primary");
        // Make-purchase and remove-done are both disabled unless HasDoneItems is true.
        purchase.Bind(InputElement.IsEnabledProperty, Path("Shell.Shopping.HasDoneItems"));
        actions.Children.Add(purchase);

        var removeDone = CreateButton("shopping.removeDone", "Shell.Shopping.RemoveDoneCommand");
        removeDone.Bind(InputElement.IsEnabledProperty, Path("Shell.Shopping.HasDoneItems"));
        actions.Children.Add(removeDone);

        actions.Children.Add(CreateButton("shopping.editList", "Shell.Shopping.EditListCommand"));

        var delete = CreateButton("shopping.deleteList", "Shell.Shopping.DeleteListCommand");
        // The delete button and the confirm row bind to IsConfirmingDelete and its negation, so
        // only one of them shows at a time.
        delete.Bind(Visual.IsVisibleProperty, Path("!Shell.Shopping.IsConfirmingDelete"));
        actions.Children.Add(delete);
        panel.Children.Add(actions);

        var confirm = new WrapPanel { ItemSpacing = 8, LineSpacing = 8 };
        confirm.Bind(Visual.IsVisibleProperty, Path("Shell.Shopping.IsConfirmingDelete"));

        var ask = CreateText("soft");
        ask.VerticalAlignment = VerticalAlignment.Center;
        ask.TextWrapping = TextWrapping.Wrap;
        Localize(ask, TextBlock.TextProperty, "shopping.deleteAsk");
        confirm.Children.Add(ask);

        // Built directly instead of with CreateButton so it can carry the WarmBrush foreground; it
        // gets no style class.
        var yes = new Button();
        Localize(yes, ContentControl.ContentProperty, "shopping.deleteYes");
        SetResource(yes, TemplatedControl.ForegroundProperty, "WarmBrush");
        yes.Bind(Button.CommandProperty, Path("Shell.Shopping.ConfirmDeleteCommand"));
        confirm.Children.Add(yes);

        confirm.Children.Add(CreateButton("sheet.cancel", "Shell.Shopping.CancelDeleteCommand"));
        panel.Children.Add(confirm);

        panel.Children.Add(CreateReminders());

        return panel;
    }

    /// <summary>
    /// The reminder block shows only when ShowReminders is true; the permission button and list
    /// picker inside it each have their own flag.
    /// </summary>
    private Control CreateReminders()
    {
        var reminders = new StackPanel { Spacing = 6 };
        reminders.Bind(Visual.IsVisibleProperty, Path("Shell.Shopping.ShowReminders"));

        var allow = CreateButton("shopping.remindAllow", "Shell.Shopping.AllowRemindersCommand");
        allow.Bind(Visual.IsVisibleProperty, Path("Shell.Shopping.NeedsReminderPermission"));
        reminders.Children.Add(allow);

        var picker = new StackPanel { Spacing = 4 };
        picker.Bind(Visual.IsVisibleProperty, Path("Shell.Shopping.CanPickReminderList"));

        var label = CreateText("caption");
        Localize(label, TextBlock.TextProperty, "shopping.remindLabel");
        picker.Children.Add(label);

        // The combo box stretches to the panel width, and each entry is drawn by
        // CreateReminderListItem for a ReminderListChoice.
        var lists = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new FuncDataTemplate<ReminderListChoice>((_, _) => CreateReminderListItem())
        };
        lists.Bind(ItemsControl.ItemsSourceProperty, Path("Shell.Shopping.ReminderLists"));
        lists.Bind(SelectingItemsControl.SelectedItemProperty, Path("Shell.Shopping.SelectedReminderList"));
        picker.Children.Add(lists);
        reminders.Children.Add(picker);

        var status = CreateText("muted", "small");
        status.TextWrapping = TextWrapping.Wrap;
        status.Bind(TextBlock.TextProperty, Path("Shell.Shopping.ReminderStatus"));
        status.Bind(Visual.IsVisibleProperty, NotEmpty("Shell.Shopping.ReminderStatus"));
        reminders.Children.Add(status);

        return reminders;
    }

    /// <summary>
    /// Adds each given class name in order; calling it with no names yields an unstyled TextBlock.
    /// </summary>
    private static TextBlock CreateText(params string[] classes)
    {
        var text = new TextBlock();
        foreach (var name in classes)
            text.Classes.Add(name);
        return text;
    }

    /// <summary>
    /// A null styleClass adds no class; the content is localized from textKey and the command is
    /// bound from commandPath.
    /// </summary>
    private static Button CreateButton(string textKey, string commandPath, string? styleClass = null)
    {
        var button = new Button();
        if (styleClass != null)
            button.Classes.Add(styleClass);
        Localize(button, ContentControl.ContentProperty, textKey);
        button.Bind(Button.CommandProperty, Path(commandPath));
        return button;
    }

    /// <summary>
    /// A default-mode binding resolved against the DataContext; a leading "!" in the path negates
    /// the value.
    /// </summary>
    private static Binding Path(string path) => new Binding(path);

    /// <summary>
    /// StringConverters.IsNotNullOrEmpty gives false for null or "", so for example an empty
    /// ListMessage hides its text block.
    /// </summary>
    private static Binding NotEmpty(string path) =>
        new Binding(path) { Converter = StringConverters.IsNotNullOrEmpty };

    private static void Localize(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue is called with a null service provider, so this relies on LocExtension not
        // needing one.
        var value = new LocExtension(key).ProvideValue(null!);
        // A binding result is bound so the property follows its source; any other value is set
        // once as it is.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Returns null when there is no current application or the key is not found.
    /// </summary>
    private static object? Resource(string key) => Application.Current?.FindResource(key);

    private static void SetResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The property is set only when the resource resolves, so a missing key leaves its current
        // value in place.
        if (Resource(key) is { } value)
            target.SetValue(property, value);
    }
}
