using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input.TextInput;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.Localization;

namespace TrailApp.Views.Pages;

/// <summary>
/// Mortgage rows of the retirement sheets. There is a read-only summary row
/// and an editable row with a remove action.
/// </summary>
public partial class RetirementSheets : UserControl
{
    /// <summary>
    /// Columns shared by both mortgage rows: the name, then two fixed-width
    /// amount columns.
    /// </summary>
    private static ColumnDefinitions MortgageColumns() => new()
    {
        new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
        new ColumnDefinition(new GridLength(110, GridUnitType.Pixel)),
        new ColumnDefinition(new GridLength(90, GridUnitType.Pixel))
    };

    /// <summary>
    /// Right-aligned amount box with a numeric keyboard, placed in the given
    /// column and bound to the given path.
    /// </summary>
    private static TextBox NumericBox(int column, string path)
    {
        var box = new TextBox
        {
            [Grid.ColumnProperty] = column,
            TextAlignment = TextAlignment.Right
        };
        // The path is resolved against the row's DataContext, so the box shows nothing until a
        // mortgage item is assigned.
        box.Bind(TextBox.TextProperty, new Binding(path));
        // Only the on-screen keyboard changes; typed letters are still accepted and left to the
        // binding's conversion.
        TextInputOptions.SetContentType(box, TextInputContentType.Number);
        return box;
    }

    /// <summary>
    /// Applies a localized value to a property. This is either a binding or a
    /// plain value.
    /// </summary>
    private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // A null service provider is passed, so this only works while LocExtension does not read
        // the provider; the result may be a binding that follows language changes, or a fixed
        // value.
        var value = new LocExtension(key).ProvideValue(null!);
        // A binding has to go through Bind; passing it to SetValue would store the binding object
        // itself as the property value.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }

    /// <summary>
    /// Read-only mortgage row: the name beside two amounts. The second amount
    /// is shown only while its target is active.
    /// </summary>
    private Grid BuildMortgageSummaryRow()
    {
        var grid = new Grid();
        // Each grid gets a fresh set from MortgageColumns, because a ColumnDefinitions collection
        // cannot be owned by two grids at once.
        grid.ColumnDefinitions = MortgageColumns();
        grid.ColumnSpacing = 8;
        grid.Margin = new Thickness(0, 0, 0, 6);

        // Mortgage name.
        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        };
        name.Bind(TextBlock.TextProperty, new Binding(MortgageNameMemberName));
        grid.Children.Add(name);

        var maxPmt = NumericBox(1, MortgageMaxPmtMemberName);
        maxPmt.IsReadOnly = true;
        grid.Children.Add(maxPmt);

        var maxPrice = NumericBox(2, MortgageMaxPriceMemberName);
        maxPrice.IsReadOnly = true;
        // Bound rather than set once, so the price box hides and reappears as TargetActive
        // changes; its column keeps its 90 pixels either way, so the payment box does not shift.
        maxPrice.Bind(Visual.IsVisibleProperty, new Binding(nameof(TargetActive)));
        grid.Children.Add(maxPrice);

        return grid;
    }

    /// <summary>
    /// Editable mortgage row: the name and two amounts, with a remove button
    /// below.
    /// </summary>
    private Grid BuildMortgageRow()
    {
        var grid = new Grid();
        grid.ColumnDefinitions = MortgageColumns();
        grid.ColumnSpacing = 8;
        grid.Margin = new Thickness(0, 0, 0, 8);

        // Two rows: the name and amounts on top, and the remove button below.
        grid.RowDefinitions = new RowDefinitions
        {
            new RowDefinition(new GridLength(1.0, GridUnitType.Auto)),
            new RowDefinition(new GridLength(1.0, GridUnitType.Auto))
        };

        // Mortgage name, with a localized placeholder.
        var name = new TextBox();
        name.Bind(TextBox.TextProperty, new Binding(MortgageNameMemberName));
        SetLocalized(name, TextBox.PlaceholderTextProperty, "retirement.mortgageName");
        grid.Children.Add(name);

        // Amounts. The numeric content type makes the keyboard show digits.
        grid.Children.Add(NumericBox(1, MortgageMaxPmtMemberName));
        // Unlike the summary row, the price box here stays visible whatever TargetActive is.
        grid.Children.Add(NumericBox(2, MortgageMaxPriceMemberName));

        // Remove button.
        var remove = new Button
        {
            [Grid.RowProperty] = 1,
            Classes = { "link" },
            Margin = new Thickness(0, 2, 0, 0)
        };
        // Content is localized like the name placeholder, so the link text can follow a language
        // change.
        SetLocalized(remove, ContentControl.ContentProperty, "retirement.removeMortgage");
        remove.Bind(Button.CommandProperty, new Binding(MortgageRemoveCommandName));
        grid.Children.Add(remove);

        return grid;
    }
}
