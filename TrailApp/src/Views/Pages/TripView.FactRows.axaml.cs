/*
 * Defines one reusable row layout that shows a fact's label, styled muted and small, beside its
 * value, binding by path to Label and Value on whatever item the row displays.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace TrailApp.Views.Pages;

public partial class TripView : UserControl
{
    /// <summary>
    /// The factory ignores its arguments, so bindings resolve against each row's data context.
    /// </summary>
    private static readonly FuncDataTemplate<object> FactRowTemplate = new((_, _) =>
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 12,
            Margin = new Thickness(0, 3, 0, 3)
        };

        var label = new TextBlock();
        label.Classes.Add("muted");
        label.Classes.Add("small");
        label.Classes.Add("factLabel");
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(label);

        var value = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        // Column 1 is the star column, so long values fill the remaining width and wrap instead of
        // pushing the label.
        Grid.SetColumn(value, 1);
        value.Bind(TextBlock.TextProperty, new Binding("Value"));
        grid.Children.Add(value);

        return grid;
    });
}
