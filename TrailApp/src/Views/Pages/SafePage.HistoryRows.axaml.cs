/*
 * Builds in code the controls for each row of a safe's version history, plus a wrap panel with
 * preset spacing and a bound button for template use. Each builder gets the template's service
 * provider, so StaticResourceExtension and LocExtension resolve brushes and localized strings in
 * the page's resource scope. ApplyValue applies those results, keeping a binding live or setting a
 * plain value once. Other properties bind by path to the row's data context, except restore
 * visibility, which also reads the enclosing UserControl's context.
 */
namespace TrailApp.Views.Pages;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using TrailApp.Localization;

public partial class SafePage : UserControl
{
    private partial class HistoryTemplates
    {
        /// <summary>
        /// Returns a top-bordered stack: a wrapping header of the TextContent and DayHeader texts
        /// and a deleted marker, then title, optional subtitle, selectable preview and a restore
        /// button.
        /// </summary>
        public static object BuildHistoryRow(IServiceProvider serviceProvider)
        {
            var border = new Border();
            // The resolved resource may be a brush or a binding, so ApplyValue chooses between
            // SetValue and Bind.
            ApplyValue(border, Border.BorderBrushProperty, new StaticResourceExtension("LineBrush").ProvideValue(serviceProvider));
            border.BorderThickness = new Thickness(0, 1, 0, 0);
            border.Padding = new Thickness(0, 10, 0, 4);

            var content = new StackPanel { Spacing = 4 };
            border.Child = content;

            var header = new WrapPanel { ItemSpacing = 8, LineSpacing = 4 };
            content.Children.Add(header);

            var contentText = new TextBlock();
            contentText.Classes.Add("muted");
            contentText.Classes.Add("small");
            contentText.Bind(TextBlock.TextProperty, new Binding("TextContent"));
            header.Children.Add(contentText);

            var dayText = new TextBlock();
            dayText.Classes.Add("muted");
            dayText.Classes.Add("small");
            dayText.Bind(TextBlock.TextProperty, new Binding("DayHeader"));
            header.Children.Add(dayText);

            var deletedText = new TextBlock();
            deletedText.Classes.Add("small");
            ApplyValue(deletedText, TextBlock.ForegroundProperty, new StaticResourceExtension("WarmBrush").ProvideValue(serviceProvider));
            ApplyValue(deletedText, TextBlock.TextProperty, new LocExtension("safe.deletedVersion").ProvideValue(serviceProvider));
            // The warm-colored deleted label shows only while the row's IsTombstone is true.
            deletedText.Bind(Visual.IsVisibleProperty, new Binding("IsTombstone"));
            header.Children.Add(deletedText);

            var titleText = new TextBlock { FontWeight = FontWeight.SemiBold };
            titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
            titleText.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(titleText);

            var subtitleText = new TextBlock();
            subtitleText.Classes.Add("muted");
            subtitleText.Classes.Add("small");
            subtitleText.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitleText.TextWrapping = TextWrapping.Wrap;
            subtitleText.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitle"));
            content.Children.Add(subtitleText);

            // SelectableTextBlock lets the user select and copy the preview, unlike the other text
            // blocks.
            var previewText = new SelectableTextBlock();
            previewText.Classes.Add("soft");
            previewText.Bind(TextBlock.TextProperty, new Binding("ContentPreview"));
            previewText.TextWrapping = TextWrapping.Wrap;
            content.Children.Add(previewText);

            var restoreButton = new Button();
            ApplyValue(restoreButton, ContentControl.ContentProperty, new LocExtension("safe.restore").ProvideValue(serviceProvider));
            restoreButton.Bind(Button.CommandProperty, new Binding("RestoreCommand"));
            restoreButton.HorizontalAlignment = HorizontalAlignment.Left;

            // The restore button shows only when BoolConverters.And passes over both the row's
            // IsTombstone and a value read from the nearest ancestor UserControl.
            var restoreVisible = new MultiBinding { Converter = BoolConverters.And };
            restoreVisible.Bindings.Add(new Binding("IsTombstone"));
            // The RelativeSource makes this path start at the enclosing UserControl's DataContext
            // instead of the row's own.
            restoreVisible.Bindings.Add(new Binding("DataContext.CurrentView.SafeVm")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
            });
            restoreButton.Bind(Visual.IsVisibleProperty, restoreVisible);
            content.Children.Add(restoreButton);

            return border;
        }

        public static object BuildWrapPanel(IServiceProvider serviceProvider)
        {
            var panel = new WrapPanel();
            // Template priority lets a local value set on the panel override these 6-pixel
            // spacings.
            panel.SetValue(WrapPanel.ItemSpacingProperty, 6d, BindingPriority.Template);
            panel.SetValue(WrapPanel.LineSpacingProperty, 6d, BindingPriority.Template);
            return panel;
        }

        public static object BuildRowButton(IServiceProvider serviceProvider)
        {
            var button = new Button();
            button.Bind(ContentControl.ContentProperty, new Binding("Tag"));
            // BindClass adds the selected style class while IsSelected is true and removes it when
            // false.
            button.BindClass("selected", new Binding("IsSelected"), null);
            button.Bind(Button.CommandProperty, new Binding("Command"));
            return button;
        }

        /// <summary>
        /// ProvideValue may return a binding or a final value; a binding is attached so it keeps
        /// updating, and anything else, null included, is stored directly.
        /// </summary>
        private static void ApplyValue(AvaloniaObject target, AvaloniaProperty property, object? value)
        {
            if (value is BindingBase binding)
                target.Bind(property, binding);
            else
                target.SetValue(property, value);
        }
    }
}
