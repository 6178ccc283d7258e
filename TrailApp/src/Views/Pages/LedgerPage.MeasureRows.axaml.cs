/*
 * Builds three pieces of LedgerPage's UI in code: a four-column grid row made of a label and three
 * right-aligned figures, an empty horizontal StackPanel, and a fixed-width Border holding a small
 * caption. Each Build method creates a context from the service provider and records its new
 * element as the context's intermediate root. It then wraps construction in BeginInit/EndInit and
 * returns that root. While an element's bindings are created, the element is pushed as the
 * context's parent and popped afterwards. ProvideBinding turns one property into a compiled,
 * change-notifying binding for whichever element or class is being set.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;

namespace TrailApp.Views.Pages;

public partial class LedgerPage : UserControl
{
    private partial class XamlClosure_12
    {
        /// <summary>
        /// Builds a one-step compiled path over the given property, read through an
        /// INotifyPropertyChanged accessor so the target updates when the source raises a change.
        /// targetProperty is either an AvaloniaProperty or a "class:" string when the binding
        /// drives a style class.
        /// </summary>
        private static BindingBase ProvideBinding(CompiledAvaloniaXaml.XamlIlContext.Context<LedgerPage> context, IPropertyInfo property, object targetProperty)
        {
            CompiledBindingExtension extension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            // The target property is set only for the duration of ProvideValue, so the binding is
            // created against the right target.
            context.ProvideTargetProperty = targetProperty;
            CompiledBinding binding = extension.ProvideValue(context);
            // Cleared again so the next ProvideBinding call does not see this call's target.
            context.ProvideTargetProperty = null;
            return binding;
        }

        public static object Build_27(IServiceProvider serviceProvider)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<LedgerPage> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Grid();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            Grid grid = (Grid)root;
            context.PushParent(grid);
            // The star column gets whatever width remains after the three fixed 90-pixel figure
            // columns and three 8-pixel gaps. For example, a 400-pixel row gives 400 - 270 - 24 =
            // 106 pixels to the label.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(90.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(90.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(90.0, GridUnitType.Pixel))
            };
            grid.RowDefinitions = new RowDefinitions
            {
                new RowDefinition(new GridLength(0.0, GridUnitType.Auto)),
                new RowDefinition(new GridLength(0.0, GridUnitType.Auto))
            };
            grid.ColumnSpacing = 8.0;
            // Keeps the row at least 32 pixels tall even when the text inside is shorter.
            grid.MinHeight = 32.0;

            TextBlock label = new TextBlock();
            ((ISupportInitialize)label).BeginInit();
            // Each child is added to the grid, pushed as parent while its classes and binding are
            // set, then popped before its EndInit.
            grid.Children.Add(label);
            context.PushParent(label);
            label.Classes.Add("measureLabel");
            label.VerticalAlignment = VerticalAlignment.Center;
            // Long labels are cut with an ellipsis inside the star column instead of spilling into
            // the figure columns.
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.Bind(TextBlock.TextProperty, ProvideBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.aane(), TextBlock.TextProperty));
            context.PopParent();
            ((ISupportInitialize)label).EndInit();

            TextBlock firstFigure = new TextBlock();
            ((ISupportInitialize)firstFigure).BeginInit();
            grid.Children.Add(firstFigure);
            context.PushParent(firstFigure);
            Grid.SetColumn(firstFigure, 1);
            firstFigure.Classes.Add("figure");
            // The extra "soft" class is what sets the first figure apart from the other two.
            firstFigure.Classes.Add("soft");
            firstFigure.Classes.Add("measureFigure");
            firstFigure.TextAlignment = TextAlignment.Right;
            firstFigure.VerticalAlignment = VerticalAlignment.Center;
            firstFigure.Bind(TextBlock.TextProperty, ProvideBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.aanh(), TextBlock.TextProperty));
            context.PopParent();
            ((ISupportInitialize)firstFigure).EndInit();

            TextBlock secondFigure = new TextBlock();
            ((ISupportInitialize)secondFigure).BeginInit();
            grid.Children.Add(secondFigure);
            context.PushParent(secondFigure);
            Grid.SetColumn(secondFigure, 2);
            secondFigure.Classes.Add("figure");
            secondFigure.Classes.Add("measureFigure");
            secondFigure.TextAlignment = TextAlignment.Right;
            secondFigure.VerticalAlignment = VerticalAlignment.Center;
            secondFigure.Bind(TextBlock.TextProperty, ProvideBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.aank(), TextBlock.TextProperty));
            context.PopParent();
            ((ISupportInitialize)secondFigure).EndInit();

            TextBlock thirdFigure = new TextBlock();
            ((ISupportInitialize)thirdFigure).BeginInit();
            grid.Children.Add(thirdFigure);
            context.PushParent(thirdFigure);
            Grid.SetColumn(thirdFigure, 3);
            thirdFigure.Classes.Add("figure");
            thirdFigure.Classes.Add("measureFigure");
            // Adds or removes the "negative" class on the third figure according to the bound
            // value, so styles keyed on that class apply only while it holds.
            StyledElementExtensions.BindClass(thirdFigure, "negative", ProvideBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.aann(), "class:negative"), null);
            thirdFigure.TextAlignment = TextAlignment.Right;
            thirdFigure.VerticalAlignment = VerticalAlignment.Center;
            thirdFigure.Bind(TextBlock.TextProperty, ProvideBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.aanq(), TextBlock.TextProperty));
            context.PopParent();
            ((ISupportInitialize)thirdFigure).EndInit();

            // Pops the grid pushed before its children, leaving the parent stack as it was found.
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        /// <summary>
        /// Produces a horizontal StackPanel with no children. Orientation is set at Template
        /// priority, so a value set at a stronger priority, such as a local value, overrides it.
        /// </summary>
        public static object Build_28(IServiceProvider serviceProvider)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<LedgerPage> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new StackPanel();
            object obj = context.IntermediateRoot;
            ((ISupportInitialize)obj).BeginInit();
            ((AvaloniaObject)obj).SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            ((ISupportInitialize)obj).EndInit();
            return obj;
        }

        public static object Build_29(IServiceProvider serviceProvider)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<LedgerPage> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Border();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            Border border = (Border)root;
            context.PushParent(border);
            // The 68-pixel width is fixed, and the right padding of 8 keeps the right-aligned
            // caption off the border's edge.
            border.Width = 68.0;
            // Toggles the "closed" class from the bound value so styles can change the border's
            // look.
            StyledElementExtensions.BindClass(border, "closed", ProvideBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.aany(), "class:closed"), null);
            border.Padding = new Thickness(0.0, 4.0, 8.0, 4.0);
            // Only the top two corners are rounded with radius 6; the bottom corners stay square.
            border.CornerRadius = new CornerRadius(6.0, 6.0, 0.0, 0.0);

            TextBlock caption = new TextBlock();
            ((ISupportInitialize)caption).BeginInit();
            // The caption is the border's single child, set before its binding is created.
            border.Child = caption;
            context.PushParent(caption);
            caption.Classes.Add("muted");
            caption.Classes.Add("small");
            caption.TextAlignment = TextAlignment.Right;
            caption.Bind(TextBlock.TextProperty, ProvideBinding(context, CompiledAvaloniaXaml.XamlIlHelpers.aaob(), TextBlock.TextProperty));
            context.PopParent();
            ((ISupportInitialize)caption).EndInit();

            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }
    }
}
