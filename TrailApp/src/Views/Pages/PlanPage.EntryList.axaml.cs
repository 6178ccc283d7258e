/*
 * Builds two view trees in code. Build_7 lays out one entry row: a two-column grid with a figure
 * on the left and a title and optional note stacked on the right. Build_8 builds a panel with a
 * caption line and an ItemsControl whose item template calls Build_9 for each EntryItem. Both
 * share BindCompiled to attach property-path bindings. Both follow one strict pattern: each
 * element's parent is pushed onto the context while it is configured and popped before its
 * EndInit, so lookups always see the correct ancestor chain.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;

namespace TrailApp.Views.Pages;

public partial class PlanPage : UserControl
{
    private partial class XamlClosure_21
    {
        /// <summary>
        /// Makes a one-step binding path over the given property and reads changes through
        /// INotifyPropertyChanged. It then applies the result to the target property, so the text
        /// or visibility follows the bound source from then on.
        /// </summary>
        private static void BindCompiled(CompiledAvaloniaXaml.XamlIlContext.Context<PlanPage> context, AvaloniaObject target, AvaloniaProperty property, IPropertyInfo source)
        {
            CompiledBindingExtension extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                .Property(source, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
            // The extension reads the target property from the context while producing its value,
            // so it has to be set just for this call. It is cleared afterwards so that a later
            // resource or binding lookup does not see a stale target.
            context.ProvideTargetProperty = property;
            CompiledBinding binding = extension.ProvideValue((IServiceProvider)context);
            context.ProvideTargetProperty = null;
            target.Bind(property, (BindingBase)binding);
        }

        /// <summary>
        /// Returns the grid root for one entry row. Every child is added to its parent before its
        /// own properties and bindings are set.
        /// </summary>
        public static object Build_7(IServiceProvider a)
        {
            var context = CreateContext(a);
            context.IntermediateRoot = new Grid();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            Grid grid = (Grid)root;
            context.PushParent(grid);
            // The first column is fixed at 112 pixels and the star column takes what is left. For
            // a 400-pixel row, the margins take 8 on each side, so the second column gets 400 - 16
            // - 112 = 272 pixels.
            ColumnDefinitions columns = new ColumnDefinitions();
            columns.Capacity = 2;
            columns.Add(new ColumnDefinition(new GridLength(112, GridUnitType.Pixel)));
            columns.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
            grid.ColumnDefinitions = columns;
            grid.Margin = new Thickness(8.0, 4.0, 8.0, 4.0);

            // The figure stays in column 0 because Grid.SetColumn is never called for it.
            TextBlock figure = new TextBlock();
            ((ISupportInitialize)figure).BeginInit();
            grid.Children.Add(figure);
            context.PushParent(figure);
            figure.Classes.Add("muted");
            figure.Classes.Add("figure");
            BindCompiled(context, figure, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.adwz());
            context.PopParent();
            ((ISupportInitialize)figure).EndInit();

            StackPanel details = new StackPanel();
            ((ISupportInitialize)details).BeginInit();
            grid.Children.Add(details);
            context.PushParent(details);
            Grid.SetColumn(details, 1);
            details.Spacing = 2;

            TextBlock title = new TextBlock();
            ((ISupportInitialize)title).BeginInit();
            details.Children.Add(title);
            context.PushParent(title);
            BindCompiled(context, title, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.adxc());
            // Looks up TextBrush through the ancestors pushed so far, with Foreground as the
            // target property. The value found is then assigned to the title.
            StaticResourceExtension textBrush = new StaticResourceExtension("TextBrush");
            context.ProvideTargetProperty = TextBlock.ForegroundProperty;
            object brush = textBrush.ProvideValue((IServiceProvider)context);
            context.ProvideTargetProperty = null;
            CompiledAvaloniaXaml.XamlDynamicSetters.aisf(title, brush);
            title.TextWrapping = TextWrapping.Wrap;
            context.PopParent();
            ((ISupportInitialize)title).EndInit();

            TextBlock note = new TextBlock();
            ((ISupportInitialize)note).BeginInit();
            details.Children.Add(note);
            context.PushParent(note);
            note.Classes.Add("muted");
            note.Classes.Add("small");
            BindCompiled(context, note, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.adxf());
            note.TextWrapping = TextWrapping.Wrap;
            // The note is bound both for its text and for its visibility, so the row can hide it
            // and leave only the title.
            BindCompiled(context, note, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.adxh());
            context.PopParent();
            ((ISupportInitialize)note).EndInit();

            // Pops run in reverse order of the pushes: first details, then the grid. After them
            // the parent stack is back to how it was on entry.
            context.PopParent();
            ((ISupportInitialize)details).EndInit();
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }

        /// <summary>
        /// Returns a panel holding a caption band and the list of entries. Both are bound against
        /// the current data context.
        /// </summary>
        public static unsafe object Build_8(IServiceProvider a)
        {
            var context = CreateContext(a);
            context.IntermediateRoot = new StackPanel();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            StackPanel panel = (StackPanel)root;
            context.PushParent(panel);

            TextBlock caption = new TextBlock();
            ((ISupportInitialize)caption).BeginInit();
            panel.Children.Add(caption);
            context.PushParent(caption);
            caption.Classes.Add("caption");
            caption.Classes.Add("band");
            BindCompiled(context, caption, TextBlock.TextProperty, CompiledAvaloniaXaml.XamlIlHelpers.adxw());
            BindCompiled(context, caption, Visual.IsVisibleProperty, CompiledAvaloniaXaml.XamlIlHelpers.adxy());
            context.PopParent();
            ((ISupportInitialize)caption).EndInit();

            ItemsControl entries = new ItemsControl();
            ((ISupportInitialize)entries).BeginInit();
            panel.Children.Add(entries);
            context.PushParent(entries);
            // ItemsSource is bound here, and the item template is attached after it. Each item is
            // then drawn with the template set below.
            BindCompiled(context, entries, ItemsControl.ItemsSourceProperty, CompiledAvaloniaXaml.XamlIlHelpers.adyb());
            DataTemplate dataTemplate = new DataTemplate();
            context.PushParent(dataTemplate);
            // The template applies to EntryItem values, so bindings inside Build_9 resolve against
            // an entry.
            dataTemplate.DataType = typeof(global::TrailApp.ViewModels.EntryItem);
            // Build_9 is not called here. The factory keeps a pointer to it along with the current
            // context, and calls it to create a fresh control each time an item needs one.
            dataTemplate.Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>((nint)(delegate*<IServiceProvider, object>)(&Build_9), (IServiceProvider)context);
            context.PopParent();
            // The template is pushed only while it is configured. It is then assigned, and the
            // entries list is popped.
            entries.ItemTemplate = (IDataTemplate)dataTemplate;
            context.PopParent();
            ((ISupportInitialize)entries).EndInit();

            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            return root;
        }
    }
}
