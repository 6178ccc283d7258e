/*
 * Builds two pieces of the processes page's interface in code: a clickable link row and a spaced
 * panel. Build_31 creates a Button styled as a link. Its classes, icons and texts are bound to the
 * row's data context, while its command is reached through the nearest UserControl's
 * MainViewModel. Build_32 creates an empty StackPanel with 6 units of spacing. Both start from a
 * context made by CreateContext and return their root as an object. Inside Build_31, every element
 * is wrapped in matching BeginInit/EndInit and PushParent/PopParent pairs, and each markup
 * extension is resolved with ProvideTargetProperty set only for that call.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class ProcessesPage : UserControl
{
    private partial class XamlClosure_28
    {
        /// <summary>
        /// Returns a Button whose content is a two-column grid. The first column is sized to its
        /// content and holds two overlapping icons. The second column takes the remaining width and
        /// holds a wrapping title and a localized hidden mark. Every binding path below that has no
        /// ancestor step reads from the button's own data context, so it updates through that
        /// object's change notifications.
        /// </summary>
        public static object Build_31(IServiceProvider serviceProvider)
        {
            // The context carries the parent stack and the current target property that each
            // ProvideValue call below reads.
            XamlIlContext.Context<ProcessesPage> context = CreateContext(serviceProvider);
            context.IntermediateRoot = new Button();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            Button button = (Button)root;
            // Pushing the button makes it the current parent while its own bindings resolve; it is
            // popped only at the end, after the grid.
            context.PushParent(button);
            // "link" is a fixed class; the two bound classes below are added or removed as their
            // bool sources change.
            button.Classes.Add("link");

            // BindClass adds "greyed" while the bound value is true and removes it when the value
            // is false.
            CompiledBindingExtension greyedExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.aezp(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            // ProvideTargetProperty is set only around ProvideValue and reset to null afterwards,
            // so the next extension never sees a stale target. For class bindings the target is
            // named by a "class:" string rather than a property.
            context.ProvideTargetProperty = "class:greyed";
            CompiledBinding greyedBinding = greyedExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            StyledElementExtensions.BindClass(button, "greyed", greyedBinding, null);

            // The same accessor, aezr, is bound again to the hidden mark's visibility, so any row
            // carrying the "hidden" class also shows that mark.
            CompiledBindingExtension hiddenExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.aezr(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = "class:hidden";
            CompiledBinding hiddenBinding = hiddenExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            StyledElementExtensions.BindClass(button, "hidden", hiddenBinding, null);

            StyledProperty<ICommand> commandProperty = Button.CommandProperty;
            // The command is not read from the row's data context. The path climbs to the nearest
            // UserControl ancestor (level 0), reads its DataContext, casts it to MainViewModel and
            // then follows two property steps, so every button built here binds to the same view
            // model's command.
            CompiledBindingExtension commandExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Ancestor(typeof(UserControl), 0).Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor).TypeCast<MainViewModel>().Property(XamlIlHelpers.zfd(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Property(XamlIlHelpers.aezt(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Button.CommandProperty;
            CompiledBinding commandBinding = commandExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)button).Bind(commandProperty, commandBinding);

            // With no path, the binding yields the data context itself, so the row's object is
            // what this binding supplies for CommandParameterProperty.
            CompiledBindingExtension parameterExtension = new CompiledBindingExtension();
            context.ProvideTargetProperty = Button.CommandParameterProperty;
            CompiledBinding parameterBinding = parameterExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // The binding is handed to XamlDynamicSetters.aisa, with CommandParameterProperty as
            // the declared target.
            XamlDynamicSetters.aisa(button, parameterBinding);

            // The grid becomes the button's content right after BeginInit, and its columns are
            // defined before any child is added.
            Grid grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            button.Content = grid;
            context.PushParent(grid);
            // Capacity 2 matches the two definitions added here: column 0 sized to its content,
            // and column 1 taking the rest as a star share.
            ColumnDefinitions columnDefinitions = new ColumnDefinitions();
            ((AvaloniaList<ColumnDefinition>)columnDefinitions).Capacity = 2;
            ((AvaloniaList<ColumnDefinition>)columnDefinitions).Add(new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)));
            ((AvaloniaList<ColumnDefinition>)columnDefinitions).Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
            grid.ColumnDefinitions = columnDefinitions;
            // 8 units separate the icon column from the text column.
            grid.ColumnSpacing = 8.0;

            // kindIcon gets no Grid.SetColumn call, so it sits in column 0.
            PathIcon kindIcon = new PathIcon();
            ((ISupportInitialize)kindIcon).BeginInit();
            ((AvaloniaList<Control>)grid.Children).Add(kindIcon);
            context.PushParent(kindIcon);
            // kindIcon's visibility is bound separately from appIcon's, so which icons show in the
            // shared cell depends on two independent values of the row's data.
            StyledProperty<bool> kindVisibleProperty = Visual.IsVisibleProperty;
            CompiledBindingExtension kindVisibleExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.aezv(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Visual.IsVisibleProperty;
            CompiledBinding kindVisibleBinding = kindVisibleExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)kindIcon).Bind(kindVisibleProperty, kindVisibleBinding);
            kindIcon.Classes.Add("kind");

            // Each of the six type classes (pdf, word, excel, slides, folder, web) has its own
            // bool source and is toggled independently, so more than one can be present at once if
            // more than one source is true.
            CompiledBindingExtension pdfExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.aezx(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = "class:pdf";
            CompiledBinding pdfBinding = pdfExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            StyledElementExtensions.BindClass(kindIcon, "pdf", pdfBinding, null);

            CompiledBindingExtension wordExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.aezz(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = "class:word";
            CompiledBinding wordBinding = wordExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            StyledElementExtensions.BindClass(kindIcon, "word", wordBinding, null);

            CompiledBindingExtension excelExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.afab(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = "class:excel";
            CompiledBinding excelBinding = excelExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            StyledElementExtensions.BindClass(kindIcon, "excel", excelBinding, null);

            CompiledBindingExtension slidesExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.afad(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = "class:slides";
            CompiledBinding slidesBinding = slidesExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            StyledElementExtensions.BindClass(kindIcon, "slides", slidesBinding, null);

            CompiledBindingExtension folderExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.afaf(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = "class:folder";
            CompiledBinding folderBinding = folderExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            StyledElementExtensions.BindClass(kindIcon, "folder", folderBinding, null);

            CompiledBindingExtension webExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.afah(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = "class:web";
            CompiledBinding webBinding = webExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            StyledElementExtensions.BindClass(kindIcon, "web", webBinding, null);
            // The icon is popped before EndInit so that the grid is again the current parent for
            // the next child.
            context.PopParent();
            ((ISupportInitialize)kindIcon).EndInit();

            // appIcon also gets no column, so it overlaps kindIcon in column 0.
            PathIcon appIcon = new PathIcon();
            ((ISupportInitialize)appIcon).BeginInit();
            ((AvaloniaList<Control>)grid.Children).Add(appIcon);
            context.PushParent(appIcon);
            appIcon.Classes.Add("app");
            // Geometry, brush and visibility all come from the row's data, so this icon's shape
            // and colour vary per row rather than by style class.
            StyledProperty<Geometry> dataProperty = PathIcon.DataProperty;
            CompiledBindingExtension dataExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.afak(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = PathIcon.DataProperty;
            CompiledBinding dataBinding = dataExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)appIcon).Bind(dataProperty, dataBinding);

            StyledProperty<IBrush> foregroundProperty = TemplatedControl.ForegroundProperty;
            CompiledBindingExtension foregroundExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.afan(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TemplatedControl.ForegroundProperty;
            CompiledBinding foregroundBinding = foregroundExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)appIcon).Bind(foregroundProperty, foregroundBinding);

            StyledProperty<bool> appVisibleProperty = Visual.IsVisibleProperty;
            CompiledBindingExtension appVisibleExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.afap(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Visual.IsVisibleProperty;
            CompiledBinding appVisibleBinding = appVisibleExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)appIcon).Bind(appVisibleProperty, appVisibleBinding);
            context.PopParent();
            ((ISupportInitialize)appIcon).EndInit();

            // The text panel is added first and then placed in column 1, so its width is bounded
            // by the star column.
            StackPanel textPanel = new StackPanel();
            ((ISupportInitialize)textPanel).BeginInit();
            ((AvaloniaList<Control>)grid.Children).Add(textPanel);
            context.PushParent(textPanel);
            Grid.SetColumn(textPanel, 1);
            // Centering places the text mid-height when the row is taller than the text, for
            // example when an icon is taller than a single line.
            textPanel.VerticalAlignment = VerticalAlignment.Center;

            TextBlock titleText = new TextBlock();
            ((ISupportInitialize)titleText).BeginInit();
            ((AvaloniaList<Control>)textPanel.Children).Add(titleText);
            context.PushParent(titleText);
            // Wrapping lets a long title make the row taller instead of overflowing the width of
            // the star column.
            titleText.TextWrapping = TextWrapping.Wrap;
            StyledProperty<string> textProperty = TextBlock.TextProperty;
            CompiledBindingExtension textExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.afar(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = TextBlock.TextProperty;
            CompiledBinding textBinding = textExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)titleText).Bind(textProperty, textBinding);
            context.PopParent();
            ((ISupportInitialize)titleText).EndInit();

            // A second line under the title that shows a fixed localized mark.
            TextBlock hiddenText = new TextBlock();
            ((ISupportInitialize)hiddenText).BeginInit();
            ((AvaloniaList<Control>)textPanel.Children).Add(hiddenText);
            context.PushParent(hiddenText);
            hiddenText.Classes.Add("muted");
            hiddenText.Classes.Add("small");
            // The text comes from a localization key rather than a row binding, and it is resolved
            // here with TextProperty as the target.
            LocExtension hiddenMarkExtension = new LocExtension("processes.hiddenMark");
            context.ProvideTargetProperty = TextBlock.TextProperty;
            object hiddenMark = hiddenMarkExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // The resolved value is passed to XamlDynamicSetters.airp.
            XamlDynamicSetters.airp(hiddenText, hiddenMark);
            StyledProperty<bool> hiddenVisibleProperty = Visual.IsVisibleProperty;
            // This uses the same accessor as the button's "hidden" class, so the mark and the
            // class follow one value: true shows the mark and adds the class, and false hides the
            // mark and removes the class.
            CompiledBindingExtension hiddenVisibleExtension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(XamlIlHelpers.aezr(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = Visual.IsVisibleProperty;
            CompiledBinding hiddenVisibleBinding = hiddenVisibleExtension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)hiddenText).Bind(hiddenVisibleProperty, hiddenVisibleBinding);
            context.PopParent();
            ((ISupportInitialize)hiddenText).EndInit();

            // The remaining pops unwind in reverse order of the pushes (text panel, then grid,
            // then button), balancing every push made in this method.
            context.PopParent();
            ((ISupportInitialize)textPanel).EndInit();
            context.PopParent();
            ((ISupportInitialize)grid).EndInit();
            context.PopParent();
            ((ISupportInitialize)root).EndInit();
            // The root's EndInit runs last, after every descendant has finished its own.
            return root;
        }

        /// <summary>
        /// Returns a StackPanel with no children and only its spacing set.
        /// </summary>
        public static object Build_32(IServiceProvider serviceProvider)
        {
            XamlIlContext.Context<ProcessesPage> context = CreateContext(serviceProvider);
            // Spacing is set at BindingPriority.Template, which in Avalonia ranks below a local
            // value, so a Spacing set directly on the panel elsewhere takes precedence over this
            // 6.
            context.IntermediateRoot = new StackPanel();
            object root = context.IntermediateRoot;
            ((ISupportInitialize)root).BeginInit();
            ((AvaloniaObject)root).SetValue(StackPanel.SpacingProperty, 6.0, BindingPriority.Template);
            ((ISupportInitialize)root).EndInit();
            return root;
        }
    }
}
