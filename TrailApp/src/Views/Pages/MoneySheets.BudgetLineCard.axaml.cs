/*
 * Builds one budget line card in code as a bordered card holding a vertical stack of rows. Every
 * control binds by property name to the inherited data context, the line item, except the remove
 * button, which reaches up to the enclosing UserControl's editor. Placeholders, tooltips, captions
 * and the months button label go through SetLocalized, which binds when the localization extension
 * yields a binding and sets a fixed value otherwise. Item templates and the overrides panel are
 * built by Build_18 to Build_21 each time a template is applied.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input.TextInput;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages
{
    public partial class MoneySheets
    {
        private partial class XamlClosure_15
        {
            // One budget line card: account and amount, timing, via-account, note,
            // summary and the per-month overrides.
            public static object Build_17(IServiceProvider services)
            {
                // The 10-unit bottom margin is what separates stacked cards from one another.
                var card = new Border
                {
                    Padding = new Thickness(12d, 12d, 12d, 12d),
                    Margin = new Thickness(0d, 0d, 0d, 10d),
                };
                // The "card" class carries no look of its own here; styles matching the class
                // supply it.
                card.Classes.Add("card");

                var stack = new StackPanel { Spacing = 6d };
                card.Child = stack;

                // Account, amount and remove button.
                var lineGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,110,44"),
                    ColumnSpacing = 6d,
                };
                // With columns "*,110,44" and two 6-unit gaps, a 400-wide row gives the account
                // combo 400 - 110 - 44 - 12 = 234.
                stack.Children.Add(lineGrid);

                var accountCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
                // Both paths resolve against the line item; SelectedItem is two-way by default, so
                // picking an entry writes back to Account.
                accountCombo.Bind(ComboBox.ItemsSourceProperty, new Binding("Accounts"));
                accountCombo.Bind(ComboBox.SelectedItemProperty, new Binding("Account"));
                SetLocalized(accountCombo, ComboBox.PlaceholderTextProperty, "posting.legAccountPlaceholder", services);
                // The lambda ignores the item and name scope and builds a fresh Build_18 control
                // per realized entry, which gets its AccountChoice through DataContext.
                accountCombo.ItemTemplate = new FuncDataTemplate<AccountChoice>((_, _) => (Control)Build_18(services));
                lineGrid.Children.Add(accountCombo);

                var amountBox = new TextBox { TextAlignment = TextAlignment.Right };
                Grid.SetColumn(amountBox, 1);
                // Text is two-way by default, so typed text goes straight into AmountText as a
                // string.
                amountBox.Bind(TextBox.TextProperty, new Binding("AmountText"));
                // This is only a hint for on-screen keyboards; it does not stop non-numeric text
                // reaching AmountText.
                TextInputOptions.SetContentType(amountBox, TextInputContentType.Number);
                lineGrid.Children.Add(amountBox);

                var removeButton = new Button();
                Grid.SetColumn(removeButton, 2);
                removeButton.Classes.Add("icon");
                SetLocalized(removeButton, ToolTip.TipProperty, "budget.removeLine", services);
                // The card's own DataContext is the line, not the page model, so the command is
                // looked up from the nearest ancestor UserControl's DataContext.
                removeButton.Bind(Button.CommandProperty, new Binding("DataContext.Budget.Editor.RemoveLineCommand")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
                });
                // An empty binding passes the line itself as the parameter, so the command can
                // tell which line to remove.
                removeButton.Bind(Button.CommandParameterProperty, new Binding());
                var closeIcon = new PathIcon { Width = 14d, Height = 14d };
                // The "as" cast leaves Data null if the resource is not a Geometry, so the button
                // then shows no icon instead of throwing.
                closeIcon.Data = new StaticResourceExtension("CloseIcon").ProvideValue(services) as Geometry;
                removeButton.Content = closeIcon;
                lineGrid.Children.Add(removeButton);

                // Frequency and month range.
                var timingPanel = new WrapPanel { ItemSpacing = 6d, LineSpacing = 6d };
                stack.Children.Add(timingPanel);

                var frequencyCombo = new ComboBox { MinWidth = 150d };
                frequencyCombo.Bind(ComboBox.ItemsSourceProperty, new Binding("Frequencies"));
                frequencyCombo.Bind(ComboBox.SelectedItemProperty, new Binding("Frequency"));
                timingPanel.Children.Add(frequencyCombo);

                var startMonthCombo = new ComboBox { MinWidth = 140d };
                startMonthCombo.Bind(ComboBox.ItemsSourceProperty, new Binding("Months"));
                startMonthCombo.Bind(ComboBox.SelectedItemProperty, new Binding("StartMonth"));
                // When ShowStartMonth is false the combo is hidden and takes no space in the wrap
                // panel.
                startMonthCombo.Bind(Visual.IsVisibleProperty, new Binding("ShowStartMonth"));
                SetLocalized(startMonthCombo, ToolTip.TipProperty, "budget.startMonth", services);
                timingPanel.Children.Add(startMonthCombo);

                // The wrap panel lays children out in insertion order, so each caption has to be
                // added between the combos it labels: frequency, start, "from", from month, "to",
                // to month.
                timingPanel.Children.Add(CreateCaption("budget.from", services));

                var fromMonthCombo = new ComboBox { MinWidth = 130d };
                // All three month combos share the Months list but write to separate properties.
                fromMonthCombo.Bind(ComboBox.ItemsSourceProperty, new Binding("Months"));
                fromMonthCombo.Bind(ComboBox.SelectedItemProperty, new Binding("FromMonth"));
                timingPanel.Children.Add(fromMonthCombo);

                timingPanel.Children.Add(CreateCaption("budget.to", services));

                var toMonthCombo = new ComboBox { MinWidth = 130d };
                toMonthCombo.Bind(ComboBox.ItemsSourceProperty, new Binding("Months"));
                toMonthCombo.Bind(ComboBox.SelectedItemProperty, new Binding("ToMonth"));
                timingPanel.Children.Add(toMonthCombo);

                // Via account.
                var viaGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                    ColumnSpacing = 8d,
                };
                stack.Children.Add(viaGrid);

                // The caption stays in the Auto column 0, so the via combo gets the remaining
                // width.
                viaGrid.Children.Add(CreateCaption("budget.via", services));

                var viaCombo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
                Grid.SetColumn(viaCombo, 1);
                viaCombo.Bind(ComboBox.ItemsSourceProperty, new Binding("ViaAccounts"));
                viaCombo.Bind(ComboBox.SelectedItemProperty, new Binding("ViaAccount"));
                // Same per-item template pattern as the account combo, built by Build_19.
                viaCombo.ItemTemplate = new FuncDataTemplate<AccountChoice>((_, _) => (Control)Build_19(services));
                viaGrid.Children.Add(viaCombo);

                // Note.
                var noteBox = new TextBox();
                noteBox.Bind(TextBox.TextProperty, new Binding("Note"));
                SetLocalized(noteBox, TextBox.PlaceholderTextProperty, "budget.note", services);
                stack.Children.Add(noteBox);

                // Summary, total and months toggle.
                var summaryGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                    ColumnSpacing = 10d,
                };
                stack.Children.Add(summaryGrid);

                var summaryText = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                };
                summaryText.Classes.Add("soft");
                summaryText.Classes.Add("small");
                // Summary and TotalText are only displayed here; nothing in the card writes them.
                summaryText.Bind(TextBlock.TextProperty, new Binding("Summary"));
                summaryGrid.Children.Add(summaryText);

                var totalText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(totalText, 1);
                totalText.Classes.Add("figure");
                totalText.Classes.Add("small");
                totalText.Bind(TextBlock.TextProperty, new Binding("TotalText"));
                summaryGrid.Children.Add(totalText);

                var monthsButton = new Button();
                Grid.SetColumn(monthsButton, 2);
                SetLocalized(monthsButton, ContentControl.ContentProperty, "budget.months", services);
                // Unlike the remove button, this command is found on the line item itself.
                monthsButton.Bind(Button.CommandProperty, new Binding("ToggleMonthsCommand"));
                summaryGrid.Children.Add(monthsButton);

                // Per-month overrides.
                var overrides = new ItemsControl();
                overrides.Bind(ItemsControl.ItemsSourceProperty, new Binding("Overrides"));
                // The overrides list is hidden, and takes no space, while ShowOverrides is false.
                overrides.Bind(Visual.IsVisibleProperty, new Binding("ShowOverrides"));
                // Build_20 supplies the panel the overrides are laid out in, and Build_21 builds
                // one control per OverrideCell.
                overrides.ItemsPanel = new FuncTemplate<Panel>(() => (Panel)Build_20(services));
                overrides.ItemTemplate = new FuncDataTemplate<OverrideCell>((_, _) => (Control)Build_21(services));
                stack.Children.Add(overrides);

                // The card is returned as object; callers cast it to the control type they need.
                return card;
            }

            /// <summary>
            /// Builds the small muted, vertically centered label placed between combos, its text
            /// taken from a localization key.
            /// </summary>
            private static TextBlock CreateCaption(string key, IServiceProvider services)
            {
                var caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                caption.Classes.Add("muted");
                caption.Classes.Add("small");
                SetLocalized(caption, TextBlock.TextProperty, key, services);
                return caption;
            }

            private static void SetLocalized(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider services)
            {
                // The extension is resolved with the caller's service provider, so its result may
                // depend on where the control is being built.
                object value = new LocExtension(key).ProvideValue(services);
                // A binding result is bound so the text can change later, while any other value is
                // set once and does not update.
                if (value is BindingBase binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }
        }
    }
}
