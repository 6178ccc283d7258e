/*
 * Builds Avalonia controls in code for the page's data templates: checkboxes for filters, wrapping
 * buttons for ranges, and two-line navigation buttons. Each template binds by property name to
 * whatever item it is given, so items must expose the named properties, such as Label, IsChecked,
 * IsSelected, SelectCommand, Title, Detail, IsWarm and OpenCommand.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace TrailApp.Views.Pages;

public partial class HealthPage : UserControl
{
    public HealthPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The item type is object, so Label and IsChecked are looked up on the item at runtime.
    /// </summary>
    private static IDataTemplate CreateFilterTemplate() =>
        new FuncDataTemplate<object>((_, _) => new CheckBox
        {
            [!ContentControl.ContentProperty] = new Binding("Label"),
            [!ToggleButton.IsCheckedProperty] = new Binding("IsChecked"),
        });

    /// <summary>
    /// A WrapPanel lets range buttons flow onto new rows when the width runs out.
    /// </summary>
    private static ITemplate<Panel?> CreateRangePanel() =>
        new FuncTemplate<Panel?>(() => new WrapPanel());

    private static IDataTemplate CreateRangeTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button
            {
                [!ContentControl.ContentProperty] = new Binding("Label"),
            };
            // Adds or removes the "selected" style class as IsSelected changes, so styles can mark
            // the current range.
            button.BindClass("selected", new Binding("IsSelected"), null);
            button[!Button.CommandProperty] = new Binding("SelectCommand");
            return button;
        });

    /// <summary>
    /// Not static, because TryFindResource searches from this page's resources.
    /// </summary>
    private IDataTemplate CreateNavTemplate() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var button = new Button();
            button.Classes.Add("nav");
            button.Padding = new Thickness(12, 8, 12, 8);
            // If RowHeight is missing or not a double, MinHeight keeps its default.
            if (this.TryFindResource("RowHeight", out var rowHeight) && rowHeight is double height)
            {
                button.MinHeight = height;
            }
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button[!Button.CommandProperty] = new Binding("OpenCommand");

            var title = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Title"),
                TextWrapping = TextWrapping.Wrap,
            };
            // Adds or removes the "warm" class as IsWarm changes.
            title.BindClass("warm", new Binding("IsWarm"), null);
            title.FontWeight = FontWeight.SemiBold;

            var detail = new TextBlock();
            detail.Classes.Add("muted");
            detail.Classes.Add("small");
            detail[!TextBlock.TextProperty] = new Binding("Detail");
            detail.TextWrapping = TextWrapping.Wrap;

            // The title sits above the detail, with a spacing of 1 between them.
            button.Content = new StackPanel
            {
                Spacing = 1,
                Children = { title, detail },
            };
            return button;
        });
}
