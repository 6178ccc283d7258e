/*
 * Builds the control tree for one item row of a money sheet in code, and routes two row actions to
 * the main view model. BuildItemRow puts a wide grid ("wideItem") and a narrow grid ("narrowItem")
 * into one Panel, so both occupy the same space and only their style classes tell them apart. Most
 * bindings are relative to the row's own DataContext, the item. Sheet-level members such as
 * product picks and remove or make commands are reached through Sheet, which climbs to the
 * enclosing UserControl. Loc attaches localized text either as a binding or as a fixed value.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input.TextInput;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class MoneySheets : UserControl
{
    /// <summary>
    /// Takes the row item from the sender's DataContext and the main view model from this control's
    /// own DataContext; if either type check fails, the click does nothing.
    /// </summary>
    private void OnUnlinkProduct(object? sender, RoutedEventArgs _)
    {
        if (sender is Control c && c.DataContext is SheetItemVm item && DataContext is MainViewModel vm) vm.MoneySheetsVm.UnlinkProduct(item);
    }

    /// <summary>
    /// Uses the same lookup as OnUnlinkProduct, but asks the sheet view model to create a product
    /// from the item.
    /// </summary>
    private void OnMakeFromItem(object? sender, RoutedEventArgs _)
    {
        if (sender is Control c && c.DataContext is SheetItemVm item && DataContext is MainViewModel vm) vm.MoneySheetsVm.MakeProductFromItem(item);
    }

    /// <summary>
    /// Returns an unattached tree whose relative bindings only resolve once the row receives an
    /// item as DataContext and sits under a UserControl.
    /// </summary>
    private static Control BuildItemRow()
    {
        var root = new Panel();

        // Columns 0 to 8 hold the product box, the linked name or make button, quantity, unit,
        // price, price basis, discount, total and remove. The two star columns share the leftover
        // width in a 2 to 1.4 ratio.
        var wide = new Grid { ColumnDefinitions = new ColumnDefinitions("2*,1.4*,64,84,90,84,64,84,44"), ColumnSpacing = 6, Margin = new Thickness(0, 0, 0, 6) };
        wide.Classes.Add("wideItem");
        root.Children.Add(wide);

        // ProductBox sets no column, so the product box falls into column 0 by default.
        wide.Children.Add(ProductBox(BuildWidePickItem));

        var quantity = NumberBox("QuantityText", 2);
        Loc(quantity, ToolTip.TipProperty, "money.quantity");
        wide.Children.Add(quantity);

        var unit = WordBox(ProductWords.Units, "Unit");
        Grid.SetColumn(unit, 3);
        unit.HorizontalAlignment = HorizontalAlignment.Stretch;
        Loc(unit, ToolTip.TipProperty, "product.unit");
        wide.Children.Add(unit);

        var price = NumberBox("PriceText", 4);
        Loc(price, TextBox.PlaceholderTextProperty, "money.price");
        wide.Children.Add(price);

        var basis = WordBox(ProductWords.Bases, "PriceBasis");
        Grid.SetColumn(basis, 5);
        basis.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The price basis is shown only for weighed items; otherwise column 5 stays empty.
        basis.Bind(Visual.IsVisibleProperty, new Binding("IsWeighed"));
        Loc(basis, ToolTip.TipProperty, "money.pricePer");
        wide.Children.Add(basis);

        wide.Children.Add(DiscountBox(6));

        var total = new TextBlock { TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(total, 7);
        total.Classes.Add("num");
        total.Bind(TextBlock.TextProperty, new Binding("TotalText"));
        wide.Children.Add(total);

        wide.Children.Add(RemoveButton(8));

        // The linked-product grid and the make button below both sit in column 1. Each has its own
        // visibility binding (IsLinked, CanMakeProduct).
        var linked = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 6 };
        Grid.SetColumn(linked, 1);
        linked.Bind(Visual.IsVisibleProperty, new Binding("IsLinked"));
        var linkedName = MutedText();
        linkedName.TextTrimming = TextTrimming.CharacterEllipsis;
        linkedName.MaxLines = 2;
        linkedName.TextWrapping = TextWrapping.Wrap;
        linkedName.Bind(TextBlock.TextProperty, new Binding("LinkedProductName"));
        linkedName.Bind(ToolTip.TipProperty, new Binding("LinkedProductName"));
        linked.Children.Add(linkedName);
        var unlink = UnlinkButton();
        Grid.SetColumn(unlink, 1);
        linked.Children.Add(unlink);
        wide.Children.Add(linked);

        var make = MakeFromItemButton();
        Grid.SetColumn(make, 1);
        make.HorizontalAlignment = HorizontalAlignment.Left;
        wide.Children.Add(make);

        // The narrow layout uses three rows: row 0 repeats the main fields in columns 0 to 4, row
        // 1 holds the weighing controls and row 2 holds the linking controls.
        var narrow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,56,90,64,44"), RowDefinitions = new RowDefinitions("Auto,Auto,Auto"), ColumnSpacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        narrow.Classes.Add("narrowItem");
        root.Children.Add(narrow);

        narrow.Children.Add(ProductBox(BuildNarrowPickItem));

        var count = NumberBox("CountText", 1);
        Loc(count, ToolTip.TipProperty, "money.quantity");
        // The "!" negates IsWeighed, so the count box hides for weighed items. This layout binds
        // CountText, while the wide layout binds QuantityText and shows it always.
        count.Bind(Visual.IsVisibleProperty, new Binding("!IsWeighed"));
        narrow.Children.Add(count);

        var narrowPrice = NumberBox("PriceText", 2);
        Loc(narrowPrice, TextBox.PlaceholderTextProperty, "money.price");
        narrow.Children.Add(narrowPrice);

        narrow.Children.Add(DiscountBox(3));
        narrow.Children.Add(RemoveButton(4));

        var weighing = new WrapPanel { ItemSpacing = 6, LineSpacing = 4, Margin = new Thickness(0, 4, 0, 0) };
        Grid.SetRow(weighing, 1);
        // Spans all five columns so the wrap panel can use the full row width.
        Grid.SetColumnSpan(weighing, 5);
        narrow.Children.Add(weighing);

        var weighed = new CheckBox();
        weighed.Bind(CheckBox.IsCheckedProperty, new Binding("IsWeighed"));
        Loc(weighed, ContentControl.ContentProperty, "money.weighed");
        weighing.Children.Add(weighed);

        var weight = new TextBox { Width = 80, TextAlignment = TextAlignment.Right };
        weight.Bind(TextBox.TextProperty, new Binding("WeightText"));
        TextInputOptions.SetContentType(weight, TextInputContentType.Number);
        Loc(weight, TextBox.PlaceholderTextProperty, "money.weight");
        weight.Bind(Visual.IsVisibleProperty, new Binding("IsWeighed"));
        weighing.Children.Add(weight);

        var weightUnit = WordBox(ProductWords.Weights, "WeightUnit");
        weightUnit.MinWidth = 70;
        weightUnit.Bind(Visual.IsVisibleProperty, new Binding("IsWeighed"));
        Loc(weightUnit, ToolTip.TipProperty, "product.unit");
        weighing.Children.Add(weightUnit);

        var pricePer = MutedText();
        Loc(pricePer, TextBlock.TextProperty, "money.pricePer");
        pricePer.Bind(Visual.IsVisibleProperty, new Binding("IsWeighed"));
        weighing.Children.Add(pricePer);

        var narrowBasis = WordBox(ProductWords.Bases, "PriceBasis");
        narrowBasis.MinWidth = 80;
        narrowBasis.Bind(Visual.IsVisibleProperty, new Binding("IsWeighed"));
        weighing.Children.Add(narrowBasis);

        var linking = new WrapPanel { ItemSpacing = 8, Margin = new Thickness(0, 4, 0, 0) };
        Grid.SetRow(linking, 2);
        Grid.SetColumnSpan(linking, 5);
        narrow.Children.Add(linking);

        var narrowLinkedName = MutedText();
        narrowLinkedName.Bind(TextBlock.TextProperty, new Binding("LinkedProductName"));
        narrowLinkedName.Bind(Visual.IsVisibleProperty, new Binding("IsLinked"));
        linking.Children.Add(narrowLinkedName);

        var narrowUnlink = UnlinkButton();
        narrowUnlink.Bind(Visual.IsVisibleProperty, new Binding("IsLinked"));
        linking.Children.Add(narrowUnlink);

        // Unlike the unlink button, the make button needs no extra binding here, because
        // MakeFromItemButton already binds its visibility to CanMakeProduct.
        linking.Children.Add(MakeFromItemButton());

        return root;
    }

    /// <summary>
    /// Binds typed text to the item's Name and the chosen suggestion to SelectedProduct, and takes
    /// suggestions from the sheet's ProductPicks. ProductPickItem.Filter decides the matches. With
    /// a minimum prefix length of 1, suggestions can appear after the first character. The template
    /// calls pickItem on every build, so each suggestion gets fresh controls, and the wide and
    /// narrow layouts can show suggestions differently.
    /// </summary>
    private static AutoCompleteBox ProductBox(Func<Control> pickItem)
    {
        var box = new AutoCompleteBox();
        box.Bind(AutoCompleteBox.TextProperty, new Binding("Name"));
        box.Bind(AutoCompleteBox.SelectedItemProperty, new Binding("SelectedProduct"));
        Loc(box, AutoCompleteBox.PlaceholderTextProperty, "money.itemName");
        // Follows the TouchTarget resource as an observable, so the height tracks that resource
        // rather than a fixed copy.
        box.Bind(Layoutable.MinHeightProperty, box.GetResourceObservable("TouchTarget"));
        box.Bind(AutoCompleteBox.ItemsSourceProperty, Sheet("ProductPicks"));
        box.FilterMode = AutoCompleteFilterMode.Custom;
        box.ItemFilter = ProductPickItem.Filter;
        box.MinimumPrefixLength = 1;
        box.ItemTemplate = new FuncDataTemplate<ProductPickItem>((_, _) => pickItem());
        return box;
    }

    /// <summary>
    /// Places a right-aligned text box in the given column, binds it to a string property path and
    /// marks it as numeric input for on-screen keyboards.
    /// </summary>
    private static TextBox NumberBox(string path, int column)
    {
        var box = new TextBox { TextAlignment = TextAlignment.Right };
        Grid.SetColumn(box, column);
        box.Bind(TextBox.TextProperty, new Binding(path));
        TextInputOptions.SetContentType(box, TextInputContentType.Number);
        return box;
    }

    /// <summary>
    /// Both layouts use this to get the same discount field with its placeholder and tooltip.
    /// </summary>
    private static TextBox DiscountBox(int column)
    {
        var box = NumberBox("DiscountText", column);
        Loc(box, TextBox.PlaceholderTextProperty, "money.discountPercent");
        Loc(box, ToolTip.TipProperty, "money.discount");
        return box;
    }

    /// <summary>
    /// The choice list is the fixed words collection passed in. Only the selected item is bound to
    /// the row item.
    /// </summary>
    private static ComboBox WordBox(System.Collections.IEnumerable words, string path)
    {
        var box = new ComboBox { ItemsSource = words };
        box.Bind(ComboBox.SelectedItemProperty, new Binding(path));
        return box;
    }

    private static TextBlock MutedText()
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        text.Classes.Add("muted");
        text.Classes.Add("small");
        return text;
    }

    /// <summary>
    /// The command comes from the sheet, and the empty Binding passes the row item itself as the
    /// parameter, so the sheet knows which item to remove.
    /// </summary>
    private static Button RemoveButton(int column)
    {
        var button = new Button();
        Grid.SetColumn(button, column);
        button.Classes.Add("icon");
        Loc(button, ToolTip.TipProperty, "posting.removeLeg");
        button.Bind(Button.CommandProperty, Sheet("RemoveItemCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());
        var icon = new PathIcon();
        button.Content = icon;
        // The icon geometry is looked up from the CloseIcon resource once the icon can resolve
        // resources.
        icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable("CloseIcon"));
        icon.Width = 14;
        icon.Height = 14;
        return button;
    }

    /// <summary>
    /// Unlike the other buttons, this one binds UnlinkCommand on the row item itself rather than on
    /// the sheet.
    /// </summary>
    private static Button UnlinkButton()
    {
        var button = new Button();
        Loc(button, ContentControl.ContentProperty, "product.unlink");
        button.Bind(Button.CommandProperty, new Binding("UnlinkCommand"));
        return button;
    }

    /// <summary>
    /// Visibility follows the item's CanMakeProduct, while the command is the sheet's, with the row
    /// item passed as the parameter.
    /// </summary>
    private static Button MakeFromItemButton()
    {
        var button = new Button();
        Loc(button, ContentControl.ContentProperty, "product.makeFromItem");
        button.Bind(Visual.IsVisibleProperty, new Binding("CanMakeProduct"));
        button.Bind(Button.CommandProperty, Sheet("MakeProductFromItemCommand"));
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// Builds a path from the nearest UserControl ancestor's DataContext. For example,
    /// Sheet("ProductPicks") resolves DataContext.MoneySheetsVm.Editor.Sheet.ProductPicks, even
    /// though the row's own DataContext is an item.
    /// </summary>
    private static Binding Sheet(string path) => new("DataContext.MoneySheetsVm.Editor.Sheet." + path)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };

    private static void Loc(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // ProvideValue is called without a service provider. The result is bound when it is a
        // binding and set once as a plain value otherwise.
        var value = new LocExtension(key).ProvideValue(null!);
        if (value is BindingBase binding) target.Bind(property, binding);
        else target.SetValue(property, value);
    }
}
