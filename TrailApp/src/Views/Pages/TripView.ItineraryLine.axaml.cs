/*
 * Builds in code the visual tree for one itinerary line: a Button whose content is a four-column
 * Grid holding a time text, a kind badge, a title-and-detail stack and a trailing figure text.
 * Each element follows the same order: BeginInit, attach to its parent, PushParent, set classes,
 * properties and bindings, PopParent, then EndInit. This keeps the context's parent stack matching
 * the nesting. Nearly every property binding goes through BindInpc, which calls InpcBinding for
 * the path and ProvideBinding to resolve it against the context.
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
using CompiledAvaloniaXaml;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class TripView : UserControl
{
    private partial class XamlClosure_41
    {
        /// <summary>
        /// Returns the root Button. Every PushParent below is matched by a PopParent before that
        /// element's EndInit, so the context's parent stack is back at its starting depth when the
        /// button is returned.
        /// </summary>
        public static object Build_6(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<TripView> context = CreateContext(serviceProvider);

            var line = new Button();
            // The button is recorded as the intermediate root before any binding is provided, so
            // every binding resolved below sees it.
            context.IntermediateRoot = line;
            ((ISupportInitialize)line).BeginInit();
            context.PushParent(line);
            line.Classes.Add("line");
            // The "untaken" class is bound rather than added once, so it is toggled whenever the
            // bound source value changes.
            line.BindClass("untaken", ProvideBinding(context, "class:untaken", InpcBinding(XamlIlHelpers.ailn())), null);
            // The path finds the first UserControl ancestor (index 0), reads its DataContext,
            // casts it to MainViewModel and then follows two change-notifying properties. It can
            // only resolve once the button sits under a UserControl.
            line.Bind(Button.CommandProperty, ProvideBinding(context, Button.CommandProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Ancestor(typeof(UserControl), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<MainViewModel>()
                .Property(XamlIlHelpers.aheh(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Property(XamlIlHelpers.ails(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build())));
            // A compiled binding with no path yields the button's own DataContext, so the command
            // receives the line's item as its parameter.
            line.Bind(Button.CommandParameterProperty, ProvideBinding(context, Button.CommandParameterProperty, new CompiledBindingExtension()));

            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            line.Content = grid;
            context.PushParent(grid);
            // Only column 2 is Star, so the body takes all leftover width while the time, kind and
            // figure columns size to their content.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            };
            grid.ColumnSpacing = 12;
            grid.MinHeight = 32;

            var time = new TextBlock();
            ((ISupportInitialize)time).BeginInit();
            // No Grid.SetColumn call here, so the time text stays in the default column 0.
            grid.Children.Add(time);
            context.PushParent(time);
            time.Classes.Add("lineTime");
            time.Classes.Add("muted");
            time.Classes.Add("figure");
            BindInpc(context, time, TextBlock.TextProperty, XamlIlHelpers.ailv());
            context.PopParent();
            ((ISupportInitialize)time).EndInit();

            // The badge is wrapped in a panel that carries its own class. Left alignment keeps the
            // badge at content width instead of stretching across the slot.
            var kindSlot = new Panel();
            ((ISupportInitialize)kindSlot).BeginInit();
            grid.Children.Add(kindSlot);
            context.PushParent(kindSlot);
            Grid.SetColumn(kindSlot, 1);
            kindSlot.Classes.Add("lineKindSlot");

            var kindBadge = new Border();
            ((ISupportInitialize)kindBadge).BeginInit();
            kindSlot.Children.Add(kindBadge);
            context.PushParent(kindBadge);
            kindBadge.Classes.Add("lineKind");
            kindBadge.HorizontalAlignment = HorizontalAlignment.Left;

            var kindText = new TextBlock();
            ((ISupportInitialize)kindText).BeginInit();
            // A Border holds a single Child rather than a Children collection.
            kindBadge.Child = kindText;
            context.PushParent(kindText);
            kindText.Classes.Add("small");
            BindInpc(context, kindText, TextBlock.TextProperty, XamlIlHelpers.aily());
            context.PopParent();
            ((ISupportInitialize)kindText).EndInit();

            // Pops the badge, then the slot, in the reverse order of their pushes.
            context.PopParent();
            ((ISupportInitialize)kindBadge).EndInit();
            context.PopParent();
            ((ISupportInitialize)kindSlot).EndInit();

            var body = new StackPanel();
            ((ISupportInitialize)body).BeginInit();
            grid.Children.Add(body);
            context.PushParent(body);
            Grid.SetColumn(body, 2);
            body.Spacing = 2;

            var title = new TextBlock();
            ((ISupportInitialize)title).BeginInit();
            body.Children.Add(title);
            context.PushParent(title);
            title.TextWrapping = TextWrapping.Wrap;
            BindInpc(context, title, TextBlock.TextProperty, XamlIlHelpers.aimb());
            context.PopParent();
            ((ISupportInitialize)title).EndInit();

            var detail = new TextBlock();
            ((ISupportInitialize)detail).BeginInit();
            body.Children.Add(detail);
            context.PushParent(detail);
            detail.Classes.Add("muted");
            detail.Classes.Add("small");
            detail.TextWrapping = TextWrapping.Wrap;
            BindInpc(context, detail, TextBlock.TextProperty, XamlIlHelpers.aimg());
            // Visibility is bound separately from the text, so the detail line can disappear while
            // still holding a value.
            BindInpc(context, detail, Visual.IsVisibleProperty, XamlIlHelpers.aimi());
            context.PopParent();
            ((ISupportInitialize)detail).EndInit();

            context.PopParent();
            ((ISupportInitialize)body).EndInit();

            var figure = new TextBlock();
            ((ISupportInitialize)figure).BeginInit();
            grid.Children.Add(figure);
            context.PushParent(figure);
            Grid.SetColumn(figure, 3);
            figure.Classes.Add("small");
            figure.Classes.Add("figure");
            figure.Classes.Add("soft");
            BindInpc(context, figure, TextBlock.TextProperty, XamlIlHelpers.aiml());
            // The trailing figure likewise has its own bound visibility.
            BindInpc(context, figure, Visual.IsVisibleProperty, XamlIlHelpers.aimn());
            context.PopParent();
            ((ISupportInitialize)figure).EndInit();

            // Closes the grid and then the button, the last two open parents, before the finished
            // tree is returned.
            context.PopParent();
            ((ISupportInitialize)grid).EndInit();
            context.PopParent();
            ((ISupportInitialize)line).EndInit();
            return line;
        }

        /// <summary>
        /// Builds a one-step path that reads a single property through a change-notifying accessor,
        /// relative to the target's DataContext.
        /// </summary>
        private static CompiledBindingExtension InpcBinding(IPropertyInfo property)
        {
            return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }

        /// <summary>
        /// The target is either an AvaloniaProperty or, for class bindings, a string such as
        /// "class:untaken". It is set only while ProvideValue runs and is cleared afterwards, so
        /// the next binding never sees a stale target.
        /// </summary>
        private static CompiledBinding ProvideBinding(XamlIlContext.Context<TripView> context, object targetProperty, CompiledBindingExtension extension)
        {
            context.ProvideTargetProperty = targetProperty;
            CompiledBinding binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return binding;
        }

        /// <summary>
        /// Applies an InpcBinding for source to property on target in a single call.
        /// </summary>
        private static void BindInpc(XamlIlContext.Context<TripView> context, AvaloniaObject target, AvaloniaProperty property, IPropertyInfo source)
        {
            target.Bind(property, ProvideBinding(context, property, InpcBinding(source)));
        }
    }
}
