/*
 * Builds a two-column row in code, with wrapping selectable text bound to "Body" on the left and a
 * button bound to "Command" on the right, labelled by a localized string. Both binding paths
 * resolve against whatever data context the returned grid inherits.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;

namespace TrailApp.Views.Pages;

public partial class SafePage : UserControl
{
    private static Control BuildContent(IServiceProvider serviceProvider)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Auto),
            },
            ColumnSpacing = 8,
            Margin = new global::Avalonia.Thickness(0, 2, 0, 2),
        };

        var textBlock = new SelectableTextBlock
        {
            Classes = { "soft" },
            [!SelectableTextBlock.TextProperty] = new Binding("Body"),
            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
            VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center,
        };

        var button = new Button
        {
            [!Button.CommandProperty] = new Binding("Command"),
        };

        // ProvideValue can yield either a binding or a plain value, so the branch below attaches a
        // binding and assigns anything else directly.
        var buttonContent = new Localization.LocExtension("safe.openUrl").ProvideValue(serviceProvider);
        if (buttonContent is BindingBase contentBinding)
        {
            button[!ContentControl.ContentProperty] = contentBinding;
        }
        else
        {
            button.Content = buttonContent;
        }

        // Column 1 is the Auto column, so the button keeps its natural width and the star column
        // gives the text the rest.
        Grid.SetColumn(button, 1);

        grid.Children.Add(textBlock);
        grid.Children.Add(button);

        return grid;
    }
}
