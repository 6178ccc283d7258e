/*
 * Builds the visual tree for one tax row entirely in code, for use as a data template: a
 * two-column grid with stacked text and a document list on the left and a vertical column of
 * action buttons on the right. Every path binding resolves against the row's DataContext. Brushes,
 * the row height and button captions are looked up through the same markup extensions XAML would
 * use, fed by the caller's service provider. SetOrBind then either binds or sets each result,
 * depending on what the extension returned.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class LedgerPage : UserControl
{
    private static partial class LedgerTemplates
    {
        /// <summary>
        /// The bound object must expose Title, Details, IsStatementMissing, Note, HasNote,
        /// Documents, three commands, CanLeaveOut and CanTakeBack, or those bindings stay empty.
        /// </summary>
        public static Control BuildTaxRow(IServiceProvider serviceProvider)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8
            };
            // The row height is applied as a minimum, so wrapped titles or notes can make the row
            // taller than the resource value.
            SetOrBind(grid, Layoutable.MinHeightProperty, Resource(serviceProvider, "RowHeight"));
            grid.Margin = new Thickness(0, 0, 0, 6);

            var info = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(info);

            var title = new TextBlock();
            info.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            SetOrBind(title, TextBlock.ForegroundProperty, Resource(serviceProvider, "TextBrush"));
            title.TextWrapping = TextWrapping.Wrap;

            var details = new TextBlock();
            info.Children.Add(details);
            details.Classes.Add("muted");
            details.Classes.Add("small");
            details.Bind(TextBlock.TextProperty, new Binding("Details"));

            var missing = new TextBlock();
            info.Children.Add(missing);
            missing.Classes.Add("muted");
            missing.Classes.Add("small");
            SetOrBind(missing, TextBlock.ForegroundProperty, Resource(serviceProvider, "WarmBrush"));
            SetOrBind(missing, TextBlock.TextProperty, Localized(serviceProvider, "statements.missing"));
            // The localized warning text is always set, but the text block only appears while
            // IsStatementMissing is true.
            missing.Bind(Visual.IsVisibleProperty, new Binding("IsStatementMissing"));

            var note = new TextBlock();
            info.Children.Add(note);
            note.Classes.Add("muted");
            note.Classes.Add("small");
            note.Bind(TextBlock.TextProperty, new Binding("Note"));
            note.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
            note.TextWrapping = TextWrapping.Wrap;

            var documents = new ItemsControl();
            info.Children.Add(documents);
            documents.Bind(ItemsControl.ItemsSourceProperty, new Binding("Documents"));
            // Each DocumentItem gets a freshly built control from BuildDocumentItem, which
            // receives the same service provider so its resources resolve in the same context.
            documents.ItemTemplate = new FuncDataTemplate<DocumentItem>((_, _) => BuildDocumentItem(serviceProvider));

            var actions = new WrapPanel();
            grid.Children.Add(actions);
            // Column 1 is Auto-sized, so the buttons keep their natural width and the info column
            // takes the remaining space.
            Grid.SetColumn(actions, 1);
            actions.VerticalAlignment = VerticalAlignment.Center;
            actions.ItemSpacing = 8;
            actions.LineSpacing = 8;
            // Vertical orientation stacks the buttons top to bottom; LineSpacing only matters once
            // a second column forms.
            actions.Orientation = Orientation.Vertical;

            var toAccount = new Button();
            actions.Children.Add(toAccount);
            SetOrBind(toAccount, ContentControl.ContentProperty, Localized(serviceProvider, "taxes.toAccount"));
            // Unlike the other two buttons, this one has no visibility binding and stays shown in
            // every row.
            toAccount.Bind(Button.CommandProperty, new Binding("ToAccountCommand"));

            var leaveOut = new Button();
            actions.Children.Add(leaveOut);
            SetOrBind(leaveOut, ContentControl.ContentProperty, Localized(serviceProvider, "taxes.leaveOut"));
            leaveOut.Bind(Button.CommandProperty, new Binding("LeaveOutCommand"));
            leaveOut.Bind(Visual.IsVisibleProperty, new Binding("CanLeaveOut"));

            var takeBack = new Button();
            actions.Children.Add(takeBack);
            SetOrBind(takeBack, ContentControl.ContentProperty, Localized(serviceProvider, "taxes.takeBack"));
            takeBack.Bind(Button.CommandProperty, new Binding("TakeBackCommand"));
            takeBack.Bind(Visual.IsVisibleProperty, new Binding("CanTakeBack"));

            return grid;
        }

        /// <summary>
        /// Resolves the key as a StaticResource reference written in markup would.
        /// </summary>
        private static object? Resource(IServiceProvider serviceProvider, string key)
            => new StaticResourceExtension(key).ProvideValue(serviceProvider);

        private static object? Localized(IServiceProvider serviceProvider, string key)
            => new LocExtension(key).ProvideValue(serviceProvider);

        private static void SetOrBind(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            // A markup extension may return either a plain value or a binding; a binding is
            // attached with Bind so the property tracks its source, and anything else, including
            // null, is stored directly.
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
