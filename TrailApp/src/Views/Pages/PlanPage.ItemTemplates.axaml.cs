/*
 * Builds list-item controls in code, each call returning a fresh control tree whose bindings name
 * properties of whatever data item becomes its DataContext. Binding paths are plain strings
 * resolved at runtime, so renaming a view-model property leaves the text empty rather than failing
 * to compile. The reminder picker uses the choice-text builder as its own item template.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class PlanPage : UserControl
{
    private static class ItemTemplates
    {
        public static Control BuildNameText()
        {
            var text = new TextBlock();
            // Nothing shows until a DataContext with a "Name" property is applied.
            text.Bind(TextBlock.TextProperty, new Binding("Name"));
            return text;
        }

        public static Control BuildTitleDetailRow()
        {
            var panel = new StackPanel();

            var title = new TextBlock();
            panel.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));

            var detail = new TextBlock();
            panel.Children.Add(detail);
            // Styles targeting the "muted" and "small" classes give the detail line its look;
            // without them it matches the title.
            detail.Classes.Add("muted");
            detail.Classes.Add("small");
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));

            return panel;
        }

        public static Control BuildReminderListPicker()
        {
            var panel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(0, 0, 0, 6),
            };

            var label = new TextBlock();
            panel.Children.Add(label);
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            // The foreground is set only when an app resource "TextBrush" exists and is an IBrush;
            // otherwise the label keeps its inherited or styled color.
            if (Application.Current?.TryFindResource("TextBrush", out var brush) == true
                && brush is IBrush textBrush)
                label.Foreground = textBrush;

            var picker = new ComboBox();
            panel.Children.Add(picker);
            picker.HorizontalAlignment = HorizontalAlignment.Stretch;
            picker.Bind(ItemsControl.ItemsSourceProperty, new Binding("Choices"));
            picker.Bind(ComboBox.SelectedItemProperty, new Binding("SelectedChoice"));
            // The pattern matches only a double, so a "TouchTarget" resource of another type, such
            // as an int, leaves the default height.
            if (Application.Current?.TryFindResource("TouchTarget", out var touchTarget) == true
                && touchTarget is double minHeight)
                picker.MinHeight = minHeight;
            // Each ReminderListChoice shows its DisplayName through BuildReminderChoiceText
            // instead of its ToString.
            picker.ItemTemplate = new FuncDataTemplate<ReminderListChoice>(
                (_, _) => BuildReminderChoiceText());

            return panel;
        }

        public static Control BuildReminderChoiceText()
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            return text;
        }

        public static Control BuildSecondaryTitleDetailRow()
        {
            var panel = new StackPanel();

            var title = new TextBlock();
            panel.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));

            var detail = new TextBlock();
            panel.Children.Add(detail);
            detail.Classes.Add("muted");
            detail.Classes.Add("small");
            detail.Bind(TextBlock.TextProperty, new Binding("Detail"));

            return panel;
        }
    }
}
