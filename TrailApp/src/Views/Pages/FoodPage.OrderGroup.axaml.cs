/*
 * Builds the order-group card for the food page in code rather than XAML. The card holds a title,
 * a wrapping list of dish chips and a row for adding a dish. BuildGroup creates the card and uses
 * BuildDishPanel and BuildDishChip as factories for the dish list. Most bindings resolve against
 * the group's own data item. FromPage reaches the hosting control's data context instead, and
 * Apply accepts markup-extension results whether they come back as bindings or as plain values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages
{
    public partial class FoodPage : UserControl
    {
        private partial class OrderGroupTemplate
        {
            public static object BuildGroup(IServiceProvider services)
            {
                var border = new Border { Margin = new Thickness(0, 0, 0, 8) };
                border.Classes.Add("group");

                var stack = new StackPanel { Spacing = 6 };
                border.Child = stack;

                var title = new TextBlock { FontWeight = FontWeight.SemiBold };
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                stack.Children.Add(title);

                var dishes = new ItemsControl();
                dishes.Bind(ItemsControl.ItemsSourceProperty, new Binding("OrderDishes"));
                // The factories run each time a list is realized, so every group gets its own
                // WrapPanel and every OrderDishRow gets its own chip; no control instance is
                // shared between items.
                dishes.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildDishPanel(services));
                dishes.ItemTemplate = new FuncDataTemplate<OrderDishRow>((_, _) => (Control)BuildDishChip(services));
                stack.Children.Add(dishes);

                var addRow = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 8
                };
                stack.Children.Add(addRow);

                var dishBox = new AutoCompleteBox
                {
                    FilterMode = AutoCompleteFilterMode.ContainsOrdinal,
                    MinimumPrefixLength = 1
                };
                dishBox.Bind(AutoCompleteBox.TextProperty, new Binding("DishQuery"));
                // Suggestions come from the page's data context rather than the group's, so every
                // group draws on the same list.
                dishBox.Bind(AutoCompleteBox.ItemsSourceProperty, FromPage("InventorySearch.Filtered.Food.Name"));
                // A localization extension may return either a binding or a finished value; Apply
                // handles both.
                Apply(dishBox, AutoCompleteBox.WatermarkProperty, new LocExtension("food.addDish").ProvideValue(services));
                Apply(dishBox, Layoutable.MinHeightProperty, new StaticResourceExtension("TouchTarget").ProvideValue(services));
                addRow.Children.Add(dishBox);

                var addButton = new Button();
                Grid.SetColumn(addButton, 1);
                Apply(addButton, ContentControl.ContentProperty, new LocExtension("food.add").ProvideValue(services));
                addButton.Bind(Button.CommandProperty, new Binding("AddDishToOrderCommand"));
                addRow.Children.Add(addButton);

                return border;
            }

            public static object BuildDishPanel(IServiceProvider services)
            {
                var panel = new WrapPanel();
                // Setting these at Template priority instead of as local values lets a local value
                // set later still override them.
                panel.SetValue(WrapPanel.ItemSpacingProperty, 6d, BindingPriority.Template);
                panel.SetValue(WrapPanel.LineSpacingProperty, 6d, BindingPriority.Template);
                return panel;
            }

            public static object BuildDishChip(IServiceProvider services)
            {
                // Wider left padding gives the text room, while the tight right edge hugs the
                // remove button.
                var chip = new Border { Padding = new Thickness(10, 2, 2, 2) };
                chip.Classes.Add("chip");

                var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
                chip.Child = stack;

                var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                label.Classes.Add("small");
                label.Bind(TextBlock.TextProperty, new Binding("Label"));
                stack.Children.Add(label);

                // Fixed 24-pixel sizing keeps the icon button compact inside the chip instead of
                // using the larger TouchTarget height.
                var remove = new Button
                {
                    MinHeight = 24,
                    MinWidth = 24,
                    Width = 24,
                    Height = 24,
                    Padding = new Thickness(4, 4, 4, 4)
                };
                remove.Classes.Add("icon");
                Apply(remove, ToolTip.TipProperty, new LocExtension("food.removeDish").ProvideValue(services));
                remove.Bind(Button.CommandProperty, FromPage("InventorySearch.Filtered.Food.RemoveDishFromOrderCommand"));
                // A path-less binding passes the chip's own data item, the OrderDishRow, so the
                // command knows which dish to remove.
                remove.Bind(Button.CommandParameterProperty, new Binding());

                var icon = new PathIcon();
                Apply(icon, PathIcon.DataProperty, new StaticResourceExtension("CloseIcon").ProvideValue(services));
                icon.Width = 10;
                icon.Height = 10;
                remove.Content = icon;
                stack.Children.Add(remove);

                return chip;
            }

            /// <summary>
            /// For "X.Y" this yields the path "DataContext.X.Y", read from the nearest ancestor
            /// UserControl.
            /// </summary>
            private static Binding FromPage(string path) => new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            };

            private static void Apply(AvaloniaObject target, AvaloniaProperty property, object? value)
            {
                // A binding is attached so it keeps updating; any other value, including null, is
                // stored once with SetValue.
                if (value is BindingBase binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }
        }
    }
}
