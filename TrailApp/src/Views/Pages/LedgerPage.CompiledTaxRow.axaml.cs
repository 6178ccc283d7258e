/*
 * Builds, in code, the visual tree for one tax row: a two-column grid with text on the left and a
 * vertical panel of action buttons on the right. Each element binds by path to the row's inherited
 * data context, and brushes and minimum height come from resource lookups. Localized labels come
 * from LocExtension and pass through SetOrBind, which either binds or sets them. Document entries
 * are built per item by Build_14's template, which calls Build_15 with the same service provider.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages
{
    public partial class LedgerPage : UserControl
    {
        private partial class XamlClosure_12
        {
            /// <summary>
            /// Returns the grid as the row's root; its path-only bindings resolve against whatever
            /// DataContext the grid receives.
            /// </summary>
            public static object Build_14(IServiceProvider serviceProvider)
            {
                // The star column takes whatever width the Auto button column leaves, e.g. 400
                // wide with 120-wide buttons leaves 400 - 120 - 8 = 272 for text.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions
                    {
                        new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                        new ColumnDefinition(GridLength.Auto)
                    },
                    ColumnSpacing = 8,
                    Margin = new Thickness(0, 0, 0, 6)
                };
                // A resource observable rather than a one-time lookup, so the minimum height
                // follows later changes to "RowHeight".
                grid.Bind(Layoutable.MinHeightProperty, grid.GetResourceObservable("RowHeight"));

                var info = new StackPanel
                {
                    Spacing = 2,
                    VerticalAlignment = VerticalAlignment.Center
                };
                grid.Children.Add(info);

                var title = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap
                };
                title.Bind(TextBlock.TextProperty, new Binding("Title"));
                title.Bind(TextBlock.ForegroundProperty, title.GetResourceObservable("TextBrush"));
                info.Children.Add(title);

                var details = new TextBlock
                {
                    Classes = { "muted", "small" }
                };
                details.Bind(TextBlock.TextProperty, new Binding("Details"));
                info.Children.Add(details);

                var missing = new TextBlock
                {
                    Classes = { "muted", "small" }
                };
                missing.Bind(TextBlock.ForegroundProperty, missing.GetResourceObservable("WarmBrush"));
                // ProvideValue may yield either a binding or a plain value, so SetOrBind is used
                // instead of a direct Bind.
                SetOrBind(missing, TextBlock.TextProperty, new LocExtension("statements.missing").ProvideValue(serviceProvider));
                // The warning line appears only while IsStatementMissing is true.
                missing.Bind(Visual.IsVisibleProperty, new Binding("IsStatementMissing"));
                info.Children.Add(missing);

                var note = new TextBlock
                {
                    Classes = { "muted", "small" },
                    TextWrapping = TextWrapping.Wrap
                };
                note.Bind(TextBlock.TextProperty, new Binding("Note"));
                note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
                info.Children.Add(note);

                var documents = new ItemsControl();
                documents.Bind(ItemsControl.ItemsSourceProperty, new Binding("Documents"));
                // The template ignores its arguments; each built control gets its data from the
                // item via DataContext.
                documents.ItemTemplate = new FuncDataTemplate<DocumentItem>((_, _) => (Control)Build_15(serviceProvider));
                info.Children.Add(documents);

                // Vertical orientation stacks the buttons top to bottom, wrapping into a further
                // column only when height runs out.
                var actions = new WrapPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    ItemSpacing = 8,
                    LineSpacing = 8,
                    Orientation = Orientation.Vertical
                };
                Grid.SetColumn(actions, 1);
                grid.Children.Add(actions);

                var toAccount = new Button();
                SetOrBind(toAccount, ContentControl.ContentProperty, new LocExtension("taxes.toAccount").ProvideValue(serviceProvider));
                // This button has no visibility binding, so it is always shown, unlike the two
                // that follow.
                toAccount.Bind(Button.CommandProperty, new Binding("ToAccountCommand"));
                actions.Children.Add(toAccount);

                var leaveOut = new Button();
                SetOrBind(leaveOut, ContentControl.ContentProperty, new LocExtension("taxes.leaveOut").ProvideValue(serviceProvider));
                leaveOut.Bind(Button.CommandProperty, new Binding("LeaveOutCommand"));
                leaveOut.Bind(Visual.IsVisibleProperty, new Binding("CanLeaveOut"));
                actions.Children.Add(leaveOut);

                var takeBack = new Button();
                SetOrBind(takeBack, ContentControl.ContentProperty, new LocExtension("taxes.takeBack").ProvideValue(serviceProvider));
                takeBack.Bind(Button.CommandProperty, new Binding("TakeBackCommand"));
                takeBack.Bind(Visual.IsVisibleProperty, new Binding("CanTakeBack"));
                actions.Children.Add(takeBack);

                return grid;
            }

            /// <summary>
            /// Bindings are attached with Bind; anything else, null included, is stored with
            /// SetValue.
            /// </summary>
            private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
            {
                if (value is IBinding binding)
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
