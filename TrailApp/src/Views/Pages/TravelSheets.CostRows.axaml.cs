/*
 * Builds the control trees for two kinds of cost rows, each a Grid whose children bind by name to
 * properties of the row's data context. The ceiling row pairs a label with a numeric text box. The
 * currency row pairs a currency code, a rate and a remove button. Both take their hints from
 * localization keys through SetLocalizedPlaceholder.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input.TextInput;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.Localization;

namespace TrailApp.Views.Pages
{
    public partial class TravelSheets : UserControl
    {
        // Category row with an optional ceiling
        private static Grid BuildCeilingRow()
        {
            // The label takes whatever width is left, while the ceiling box keeps a fixed width of
            // 140.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,140"),
                ColumnSpacing = 10,
                Margin = new Thickness(0, 3, 0, 3)
            };

            var label = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            grid.Children.Add(label);

            var ceiling = new TextBox { TextAlignment = TextAlignment.Right };
            Grid.SetColumn(ceiling, 1);
            ceiling.Bind(TextBox.TextProperty, new Binding("CeilingText"));
            // This only asks on-screen keyboards for numeric input and does not check the text
            // that is typed.
            TextInputOptions.SetContentType(ceiling, TextInputContentType.Number);
            SetLocalizedPlaceholder(ceiling, "costs.noCeiling");
            grid.Children.Add(ceiling);

            return grid;
        }

        // Currency row with its exchange rate
        private static Grid BuildCurrencyRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("100,*,Auto"),
                ColumnSpacing = 8,
                Margin = new Thickness(0, 3, 0, 3)
            };

            var currency = new TextBox();
            currency.Bind(TextBox.TextProperty, new Binding("Currency"));
            SetLocalizedPlaceholder(currency, "costs.currencyExample");
            grid.Children.Add(currency);

            var rate = new TextBox
            {
                TextAlignment = TextAlignment.Right,
                PlaceholderText = "0.94"
            };
            Grid.SetColumn(rate, 1);
            rate.Bind(TextBox.TextProperty, new Binding("RateText"));
            grid.Children.Add(rate);

            var remove = new Button();
            Grid.SetColumn(remove, 2);
            remove.Classes.Add("icon");
            // The row's data context is the rate item, so the command is looked up on the
            // enclosing UserControl's DataContext, and the empty binding below passes the row item
            // itself as the parameter.
            remove.Bind(Button.CommandProperty, new Binding("DataContext.Drawer.Costs.RemoveRateCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            remove.Bind(Button.CommandParameterProperty, new Binding());

            var icon = new PathIcon { Width = 12, Height = 12 };
            // If the CloseIcon resource is missing or is not a Geometry, the button shows an empty
            // icon.
            if (Application.Current?.TryFindResource("CloseIcon", out var closeIcon) == true)
                icon.Data = closeIcon as Geometry;
            remove.Content = icon;
            grid.Children.Add(remove);

            return grid;
        }

        private static void SetLocalizedPlaceholder(TextBox box, string key)
        {
            // The extension may return either a binding, which is attached as is, or a plain
            // value; any value that is not a string leaves the placeholder null.
            var value = new LocExtension(key).ProvideValue(null!);
            if (value is BindingBase binding)
                box.Bind(TextBox.PlaceholderTextProperty, binding);
            else
                box.PlaceholderText = value as string;
        }
    }
}
