/*
 * Builds one shopping-list item row in code as a bordered four-column grid: a done checkbox, the
 * name with an optional note, the quantity with an optional unit, and a set of edit buttons. Item
 * fields bind to the row's own DataContext, while edit state and commands come from the selected
 * list on the nearest enclosing UserControl through ListBinding. Each command receives the row's
 * item as its parameter, so the list's commands know which item to change.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.Localization;

namespace TrailApp.Views.Pages
{
    public partial class ShoppingListsView : UserControl
    {
        private partial class ItemRowTemplate
        {
            /// <summary>
            /// Prefix joined to a member name by ListBinding; it is read from the ancestor
            /// UserControl, not from the row's item.
            /// </summary>
            private const string SelectedListPath = "DataContext.Shopping.SelectedList.";

            /// <summary>
            /// Returns the finished Border; the service provider is only passed on so tooltip
            /// localization can resolve.
            /// </summary>
            public static object BuildItemRow(IServiceProvider serviceProvider)
            {
                var row = new Border();
                row.Classes.Add("shoppingRow");

                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                    ColumnSpacing = 8
                };
                row.Child = grid;

                var doneBox = new CheckBox();
                grid.Children.Add(doneBox);
                // OneWay, so ticking the box never writes IsDone back; the change goes through
                // ToggleItemCommand, and the box follows once IsDone updates.
                doneBox.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDone") { Mode = BindingMode.OneWay });
                doneBox.VerticalAlignment = VerticalAlignment.Center;
                // The minimum height follows the TouchTarget resource and updates if that resource
                // changes.
                doneBox.Bind(Layoutable.MinHeightProperty, doneBox.GetResourceObservable("TouchTarget"));
                doneBox.Bind(InputElement.IsEnabledProperty, ListBinding("CanEdit"));
                doneBox.Bind(Button.CommandProperty, ListBinding("ToggleItemCommand"));
                // A Binding with no path yields the DataContext itself, so the command gets the
                // item this row shows.
                doneBox.Bind(Button.CommandParameterProperty, new Binding());

                var textPanel = new StackPanel();
                grid.Children.Add(textPanel);
                Grid.SetColumn(textPanel, 1);
                textPanel.VerticalAlignment = VerticalAlignment.Center;

                var nameText = new TextBlock();
                textPanel.Children.Add(nameText);
                nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
                // Adds the doneItem style class while IsDone is true and removes it when it is
                // false.
                nameText.BindClass("doneItem", new Binding("IsDone"), null);
                nameText.TextWrapping = TextWrapping.Wrap;

                var noteText = new TextBlock();
                textPanel.Children.Add(noteText);
                noteText.Classes.Add("muted");
                noteText.Classes.Add("small");
                noteText.Bind(TextBlock.TextProperty, new Binding("Note"));
                noteText.TextWrapping = TextWrapping.Wrap;
                noteText.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));

                var quantityPanel = new StackPanel();
                grid.Children.Add(quantityPanel);
                Grid.SetColumn(quantityPanel, 2);
                quantityPanel.VerticalAlignment = VerticalAlignment.Center;
                quantityPanel.HorizontalAlignment = HorizontalAlignment.Right;

                var quantityText = new TextBlock();
                quantityPanel.Children.Add(quantityText);
                quantityText.Classes.Add("figure");
                quantityText.HorizontalAlignment = HorizontalAlignment.Right;
                // Puts a multiplication sign after the value, so a quantity of 3 shows as "3 ×".
                quantityText.Bind(TextBlock.TextProperty, new Binding("Quantity") { StringFormat = "{0} ×" });

                var unitText = new TextBlock();
                quantityPanel.Children.Add(unitText);
                unitText.Classes.Add("muted");
                unitText.Classes.Add("small");
                unitText.HorizontalAlignment = HorizontalAlignment.Right;
                unitText.Bind(TextBlock.TextProperty, new Binding("Unit"));
                unitText.Bind(Visual.IsVisibleProperty, new Binding("HasUnit"));

                var actionPanel = new StackPanel();
                grid.Children.Add(actionPanel);
                Grid.SetColumn(actionPanel, 3);
                actionPanel.Orientation = Orientation.Horizontal;
                actionPanel.Spacing = 2;
                actionPanel.VerticalAlignment = VerticalAlignment.Center;
                // The buttons are hidden, not disabled, when the selected list cannot be edited.
                actionPanel.Bind(Visual.IsVisibleProperty, ListBinding("CanEdit"));

                actionPanel.Children.Add(IconButton(serviceProvider, "shopping.fewer", "DecreaseQuantityCommand", "MinusIcon"));
                actionPanel.Children.Add(IconButton(serviceProvider, "shopping.more", "IncreaseQuantityCommand", "PlusIcon"));
                actionPanel.Children.Add(IconButton(serviceProvider, "shopping.remove", "RemoveItemCommand", "CloseIcon"));

                return row;
            }

            /// <summary>
            /// Builds an icon-only button whose tooltip is the localized text for tipKey and whose
            /// command is read from the selected list.
            /// </summary>
            private static Button IconButton(IServiceProvider serviceProvider, string tipKey, string commandName, string iconKey)
            {
                var button = new Button();
                button.Classes.Add("icon");
                // The localization extension can return a binding or a plain value, and SetOrBind
                // accepts either.
                SetOrBind(button, ToolTip.TipProperty, new LocExtension(tipKey).ProvideValue(serviceProvider));
                button.Bind(Button.CommandProperty, ListBinding(commandName));
                button.Bind(Button.CommandParameterProperty, new Binding());

                var icon = new PathIcon();
                button.Content = icon;
                // The icon geometry is looked up by resource key and tracks later changes to that
                // resource.
                icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable(iconKey));

                return button;
            }

            /// <summary>
            /// For example, "CanEdit" becomes the path "DataContext.Shopping.SelectedList.CanEdit",
            /// resolved on the nearest UserControl above the row.
            /// </summary>
            private static Binding ListBinding(string member)
            {
                return new Binding(SelectedListPath + member)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                };
            }

            /// <summary>
            /// A binding is attached so the target follows later changes, and any other value, null
            /// included, is stored once.
            /// </summary>
            private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
            {
                if (value is BindingBase binding)
                {
                    target.Bind(property, binding);
                }
                else
                {
                    target.SetValue(property, value);
                }
            }
        }
    }
}
