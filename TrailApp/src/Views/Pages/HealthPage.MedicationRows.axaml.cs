/*
 * Builds the health page's row controls in code, not markup: an as-needed row with a name, an
 * optional detail line and a take button, and a navigation button showing a title over a subtitle.
 * Every row binds by property name to its data context (Name, Detail, TakeCommand, Title,
 * Subtitle, OpenCommand), so that context must expose those members. Both kinds of row get their
 * minimum height from a RowHeight resource.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.Localization;

namespace TrailApp.Views.Pages;

/// <summary>
/// Desktop HealthPage. Shows the medication coverage list and the
/// as-needed shortcuts.
/// </summary>
public partial class HealthPage : UserControl
{
    private Control BuildAsNeededRow()
    {
        // The text column takes all the remaining width and wraps, while the button column is only
        // as wide as the button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 8,
        };
        ApplyRowHeight(grid);
        grid.Margin = new Thickness(0, 4, 0, 4);

        var text = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(text);

        var name = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.Children.Add(name);

        var detail = new TextBlock { TextWrapping = TextWrapping.Wrap };
        detail.Classes.Add("muted");
        detail.Classes.Add("small");
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // The detail line is hidden when Detail is null or empty, so an empty detail takes up no
        // space under the name.
        detail.Bind(IsVisibleProperty, new Binding("Detail") { Converter = StringConverters.IsNotNullOrEmpty });
        text.Children.Add(detail);

        var take = new Button();
        grid.Children.Add(take);
        Grid.SetColumn(take, 1);
        SetLocalizedContent(take, "health.asNeeded.take");
        take.Bind(Button.CommandProperty, new Binding("TakeCommand"));
        take.VerticalAlignment = VerticalAlignment.Center;

        return grid;
    }

    private Control BuildCoverageButton() => BuildNavButton(softTitle: false);

    private Control BuildSoftCoverageButton() => BuildNavButton(softTitle: true);

    /// <summary>
    /// When softTitle is true, the title gets the "soft" style class. Otherwise it is drawn
    /// semibold. Bindings and layout are the same in both cases.
    /// </summary>
    private Control BuildNavButton(bool softTitle)
    {
        var button = new Button { Padding = new Thickness(12, 8, 12, 8) };
        button.Classes.Add("nav");
        ApplyRowHeight(button);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.Bind(Button.CommandProperty, new Binding("OpenCommand"));

        var text = new StackPanel { Spacing = 1 };
        button.Content = text;

        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        if (softTitle)
            title.Classes.Add("soft");
        else
            title.FontWeight = FontWeight.SemiBold;
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        text.Children.Add(title);

        var subtitle = new TextBlock { TextWrapping = TextWrapping.Wrap };
        subtitle.Classes.Add("muted");
        subtitle.Classes.Add("small");
        subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        text.Children.Add(subtitle);

        return button;
    }

    private void ApplyRowHeight(Layoutable target)
    {
        // The lookup starts from the page, not from the target, so rows not yet in the visual tree
        // still find the page's resource. A missing or non-double value leaves MinHeight
        // unchanged.
        if (this.FindResource("RowHeight") is double rowHeight)
            target.MinHeight = rowHeight;
    }

    private static void SetLocalizedContent(ContentControl target, string key)
    {
        // A binding result is bound, so the content follows its source. Any other result is set
        // once as fixed content.
        var content = new LocExtension(key).ProvideValue(null!);
        if (content is BindingBase binding)
            target.Bind(ContentControl.ContentProperty, binding);
        else
            target.Content = content;
    }
}
