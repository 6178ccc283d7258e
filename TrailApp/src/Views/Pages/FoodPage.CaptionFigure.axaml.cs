/*
 * Builds small visual trees for the page's data templates: caption-over-figure stacks, empty
 * horizontal and wrapping panels, a text chip, a label/value grid row, a heading over selectable
 * prose, and a titled card holding a markdown view. Each Build method creates its own context from
 * the service provider and marks the root element as the context's intermediate root. It then
 * pushes and pops every element on the context's parent stack in nested pairs while children are
 * added, and returns the root. Text and class values come from compiled bindings, mostly made by
 * the one shared helper.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;

namespace TrailApp.Views.Pages;

public partial class FoodPage : UserControl
{
    private partial class XamlClosure_7
    {
        /// <summary>
        /// Wraps one property in a single-step compiled binding path that reads it through
        /// property-change notification. It then resolves the extension against the given target
        /// property and returns the resulting binding.
        /// </summary>
        private static CompiledBinding ProvideCompiledBinding(
            CompiledAvaloniaXaml.XamlIlContext.Context<FoodPage> context,
            IPropertyInfo property,
            object targetProperty)
        {
            var extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // The extension reads the target from the context while providing its value. Clearing
            // it right after stops one element's target from leaking into the next binding made on
            // the same context.
            context.ProvideTargetProperty = targetProperty;
            var binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return binding;
        }

        /// <summary>
        /// Returns a tight vertical stack with two lines of text: a "caption" text above a "figure
        /// big" text, 2 px apart.
        /// </summary>
        public static object Build_21(System.IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var panel = new StackPanel();
            context.IntermediateRoot = panel;
            // The parent stack must mirror the tree being built. Every push here is matched by one
            // pop before the method returns, so children are resolved with the right ancestors.
            context.PushParent(panel);
            panel.Spacing = 2.0;

            var caption = new TextBlock();
            panel.Children.Add(caption);
            context.PushParent(caption);
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty,
                ProvideCompiledBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.xmu(), TextBlock.TextProperty));
            context.PopParent();

            var figure = new TextBlock();
            panel.Children.Add(figure);
            context.PushParent(figure);
            figure.Classes.Add("figure");
            figure.Classes.Add("big");
            figure.Bind(TextBlock.TextProperty,
                ProvideCompiledBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.xmx(), TextBlock.TextProperty));
            context.PopParent();

            // Pops the panel itself, leaving the parent stack as it was when the context was
            // created.
            context.PopParent();
            return panel;
        }

        /// <summary>
        /// Returns an empty horizontal stack with 24 px between children; nothing is pushed because
        /// no children are added here.
        /// </summary>
        public static object Build_22(System.IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var panel = new StackPanel();
            context.IntermediateRoot = panel;
            // Both values are set at Template priority rather than as local values, so a local
            // value assigned to the panel later takes precedence over them.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 24.0, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// Builds the same caption-over-figure stack as Build_21, with identical classes, spacing
        /// and binding paths.
        /// </summary>
        public static object Build_23(System.IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var panel = new StackPanel();
            context.IntermediateRoot = panel;
            context.PushParent(panel);
            panel.Spacing = 2.0;

            var caption = new TextBlock();
            panel.Children.Add(caption);
            context.PushParent(caption);
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty,
                ProvideCompiledBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.xmu(), TextBlock.TextProperty));
            context.PopParent();

            var figure = new TextBlock();
            panel.Children.Add(figure);
            context.PushParent(figure);
            figure.Classes.Add("figure");
            figure.Classes.Add("big");
            figure.Bind(TextBlock.TextProperty,
                ProvideCompiledBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.xmx(), TextBlock.TextProperty));
            context.PopParent();

            context.PopParent();
            return panel;
        }

        /// <summary>
        /// Returns an empty wrap panel that leaves 6 px between items on a line and 6 px between
        /// wrapped lines.
        /// </summary>
        public static object Build_24(System.IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var panel = new WrapPanel();
            context.IntermediateRoot = panel;
            panel.SetValue(WrapPanel.ItemSpacingProperty, 6.0, BindingPriority.Template);
            panel.SetValue(WrapPanel.LineSpacingProperty, 6.0, BindingPriority.Template);
            return panel;
        }

        /// <summary>
        /// Returns a Border with the "chip" class whose only child is a TextBlock.
        /// </summary>
        public static object Build_25(System.IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var chip = new Border();
            context.IntermediateRoot = chip;
            context.PushParent(chip);
            chip.Classes.Add("chip");

            var text = new TextBlock();
            chip.Child = text;
            context.PushParent(text);
            // The extension is given no path, so the text binds to the data context object itself
            // rather than to one of its properties.
            var extension = new CompiledBindingExtension();
            context.ProvideTargetProperty = TextBlock.TextProperty;
            var binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            text.Bind(TextBlock.TextProperty, binding);
            context.PopParent();

            context.PopParent();
            return chip;
        }

        /// <summary>
        /// Returns a two-column row with a label on the left and a "figure" value on the right,
        /// with 2 px above and below.
        /// </summary>
        public static object Build_26(System.IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var grid = new Grid();
            context.IntermediateRoot = grid;
            context.PushParent(grid);
            var columns = new ColumnDefinitions();
            columns.Capacity = 2;
            // The star column takes whatever width the auto column leaves. For a 300 px row with a
            // 60 px value, the label gets 240 px.
            columns.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
            columns.Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            grid.ColumnDefinitions = columns;
            grid.Margin = new Thickness(0.0, 2.0, 0.0, 2.0);

            var label = new TextBlock();
            grid.Children.Add(label);
            context.PushParent(label);
            // Both classes bind to the same path, so "sub" and "soft" are always switched on or
            // off together. The label keeps the default column 0.
            label.BindClass("sub",
                ProvideCompiledBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.xor(), "class:sub"), null);
            label.BindClass("soft",
                ProvideCompiledBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.xor(), "class:soft"), null);
            label.Bind(TextBlock.TextProperty,
                ProvideCompiledBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.xou(), TextBlock.TextProperty));
            context.PopParent();

            var value = new TextBlock();
            grid.Children.Add(value);
            context.PushParent(value);
            // Puts the value in the auto-sized column, so that column is exactly as wide as the
            // value text.
            Grid.SetColumn(value, 1);
            value.Classes.Add("figure");
            value.Bind(TextBlock.TextProperty,
                ProvideCompiledBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.xox(), TextBlock.TextProperty));
            context.PopParent();

            context.PopParent();
            return grid;
        }

        /// <summary>
        /// Returns a heading above a block of prose, 2 px apart, with 8 px below the whole stack.
        /// </summary>
        public static object Build_27(System.IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var panel = new StackPanel();
            context.IntermediateRoot = panel;
            context.PushParent(panel);
            panel.Spacing = 2.0;
            panel.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);

            var heading = new TextBlock();
            panel.Children.Add(heading);
            context.PushParent(heading);
            heading.FontWeight = FontWeight.SemiBold;
            heading.Bind(TextBlock.TextProperty,
                ProvideCompiledBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.xpe(), TextBlock.TextProperty));
            context.PopParent();

            // Uses a selectable text block so the prose can be selected and copied. It wraps to
            // the panel's width instead of running on one line.
            var prose = new SelectableTextBlock();
            panel.Children.Add(prose);
            context.PushParent(prose);
            prose.Classes.Add("prose");
            prose.TextWrapping = TextWrapping.Wrap;
            prose.Bind(TextBlock.TextProperty,
                ProvideCompiledBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.xph(), TextBlock.TextProperty));
            context.PopParent();

            context.PopParent();
            return panel;
        }

        /// <summary>
        /// Returns a "card" border with 12 px below it, holding a 6 px-spaced stack of a "title"
        /// text and a markdown view.
        /// </summary>
        public static object Build_28(System.IServiceProvider serviceProvider)
        {
            var context = CreateContext(serviceProvider);
            var card = new Border();
            context.IntermediateRoot = card;
            context.PushParent(card);
            card.Classes.Add("card");
            card.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);

            var panel = new StackPanel();
            card.Child = panel;
            context.PushParent(panel);
            panel.Spacing = 6.0;

            var title = new TextBlock();
            panel.Children.Add(title);
            context.PushParent(title);
            title.Classes.Add("title");
            title.Bind(TextBlock.TextProperty,
                ProvideCompiledBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.xpr(), TextBlock.TextProperty));
            context.PopParent();

            var markdown = new MarkdownView();
            panel.Children.Add(markdown);
            context.PushParent(markdown);
            // The markdown content is bound through the view's Markdown property, not
            // TextBlock.TextProperty, so the target passed to the helper matches the element that
            // receives the binding.
            markdown.Bind(MarkdownView.MarkdownProperty,
                ProvideCompiledBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.xpu(), MarkdownView.MarkdownProperty));
            context.PopParent();

            // Two pops unwind the stack panel and then the card, matching the two pushes made
            // before the children were added.
            context.PopParent();
            context.PopParent();
            return card;
        }
    }
}
