/*
 * Builds the controls behind the ledger page's row views and the account list entries, wiring each
 * one to its view model through compiled bindings. Build_43 builds one posting row: a grid holding
 * an account ComboBox, an amount TextBox, a remove button and a free-text TextBox. Build_40,
 * Build_41, Build_42 and Build_44 each build a TextBlock that shows an AccountChoice's
 * DisplayName, and Build_43 uses Build_44 as its ComboBox item template. Every builder follows the
 * same order: create a context, push the root as parent, set each property with the target
 * property announced, then pop and end initialization.
 */
namespace TrailApp.Views.Pages {
    using System;
    using System.Windows.Input;
    using System.Xml.XPath;
    using Avalonia;
    using Avalonia.Animation;
    using Avalonia.Animation.Easings;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Controls.Shapes;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Input;
    using Avalonia.Input.Raw;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.Styling;
    using Avalonia.Markup.Xaml.Templates;
    using Avalonia.Media;
    using Avalonia.Metadata;
    using Avalonia.Animation.Animators;
    using Avalonia.Styling;
    using CompiledAvaloniaXaml;
    using TrailApp.Localization;
    
    public partial class LedgerPage : UserControl {
        private partial class XamlClosure_12 {
            /// <summary>
            /// Returns a TextBlock whose Text follows AccountChoice.DisplayName on the data context
            /// it is given. The getter casts its source to AccountChoice, so the data context must
            /// be of that type for the binding to yield text.
            /// </summary>
            public static object Build_40(System.IServiceProvider serviceProvider) {
                // Every builder gets its own context from the incoming service provider. The
                // parent stack and target property set below belong to this one build only.
                XamlIlContext.Context<LedgerPage> __context = CreateContext(serviceProvider);
                __context.IntermediateRoot = new Avalonia.Controls.TextBlock();
                // The root is also stored as IntermediateRoot on the context, so extensions run
                // during the build can reach the object under construction before it is returned.
                object rootInstance = __context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize)(rootInstance)).BeginInit();
                Avalonia.Controls.TextBlock __root = (Avalonia.Controls.TextBlock)rootInstance;
                // The root is pushed as the current parent before any markup extension runs, and
                // it is popped only after its last binding. Every push in this class has a
                // matching pop in the same scope.
                __context.PushParent(__root);
                object instance = rootInstance;
                Avalonia.Controls.TextBlock outer = __root;
                // ProvideTargetProperty tells the binding extension which property it is about to
                // feed. It is reset to null straight after, so the next extension never sees a
                // stale target.
                __context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                // The DisplayName accessor has no setter, and the path is built from a property
                // accessor that listens for property-change notification. The text therefore
                // follows changes to DisplayName but can never write back.
                outer.Bind(Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                    .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("DisplayName", static (o) => ((global::TrailApp.ViewModels.AccountChoice)o).DisplayName, null, typeof(global::System.String)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build())
                    {
                        
                    }.ProvideValue(__context));
                // Clearing the target property here keeps the context empty before the parent is
                // popped.
                __context.ProvideTargetProperty = null;
                __context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(instance)).EndInit();
                // EndInit runs only after all bindings are attached, so the TextBlock leaves its
                // batched initialization fully configured.
                return rootInstance;
            }
            /// <summary>
            /// Builds the same DisplayName TextBlock as Build_40, step for step.
            /// </summary>
            public static object Build_41(System.IServiceProvider serviceProvider) {
                XamlIlContext.Context<LedgerPage> __context = CreateContext(serviceProvider);
                __context.IntermediateRoot = new Avalonia.Controls.TextBlock();
                object rootInstance = __context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize)(rootInstance)).BeginInit();
                Avalonia.Controls.TextBlock __root = (Avalonia.Controls.TextBlock)rootInstance;
                __context.PushParent(__root);
                object instance = rootInstance;
                Avalonia.Controls.TextBlock outer = __root;
                __context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                outer.Bind(Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                    .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("DisplayName", static (o) => ((global::TrailApp.ViewModels.AccountChoice)o).DisplayName, null, typeof(global::System.String)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build())
                    {
                        
                    }.ProvideValue(__context));
                __context.ProvideTargetProperty = null;
                __context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(instance)).EndInit();
                return rootInstance;
            }
            /// <summary>
            /// Builds the same DisplayName TextBlock as Build_40 and Build_41, step for step.
            /// </summary>
            public static object Build_42(System.IServiceProvider serviceProvider) {
                XamlIlContext.Context<LedgerPage> __context = CreateContext(serviceProvider);
                __context.IntermediateRoot = new Avalonia.Controls.TextBlock();
                object rootInstance = __context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize)(rootInstance)).BeginInit();
                Avalonia.Controls.TextBlock __root = (Avalonia.Controls.TextBlock)rootInstance;
                __context.PushParent(__root);
                object instance = rootInstance;
                Avalonia.Controls.TextBlock outer = __root;
                __context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                outer.Bind(Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                    .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("DisplayName", static (o) => ((global::TrailApp.ViewModels.AccountChoice)o).DisplayName, null, typeof(global::System.String)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build())
                    {
                        
                    }.ProvideValue(__context));
                __context.ProvideTargetProperty = null;
                __context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(instance)).EndInit();
                return rootInstance;
            }
            /// <summary>
            /// Builds one posting row as a 3-by-2 grid. Row 0 holds the account picker, the amount
            /// and the remove button. Row 1 holds the free text. The method is unsafe only because
            /// it takes the address of Build_44 to use as a template factory.
            /// </summary>
            public static unsafe object Build_43(IServiceProvider serviceProvider) {
                XamlIlContext.Context<LedgerPage> __context = CreateContext(serviceProvider);
                // The row's data context is not set here; the bindings below read it as an
                // EntryLine, and the button and the picker's list climb to the enclosing
                // UserControl instead.
                __context.IntermediateRoot = new global::Avalonia.Controls.Grid();
                object rootInstance = __context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize)(rootInstance)).BeginInit();
                Avalonia.Controls.Grid __root = (Avalonia.Controls.Grid)rootInstance;
                __context.PushParent(__root);
                object instance = rootInstance;
                Avalonia.Controls.Grid outer = __root;
                {
                    // Capacity is set to the three columns about to be added, so the list never
                    // grows during the adds.
                    Avalonia.Controls.ColumnDefinitions temp = new Avalonia.Controls.ColumnDefinitions();
                    ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)temp).Capacity = (System.Int32)(3);
                    ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)temp).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(1, Avalonia.Controls.GridUnitType.Star)));
                    ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)temp).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(100, Avalonia.Controls.GridUnitType.Pixel)));
                    ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.ColumnDefinition>)temp).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(44, Avalonia.Controls.GridUnitType.Pixel)));
                    // Column widths are one star, 100 pixels and 44 pixels. With 6 pixels of
                    // spacing between columns, a 400-pixel-wide row gives the star column 400 −
                    // 100 − 44 − 12 = 244 pixels for the account picker.
                    outer.ColumnDefinitions = temp;
                }
                {
                    // Both rows are Auto, so each row is as tall as its tallest child and the grid
                    // never stretches rows to fill extra height.
                    Avalonia.Controls.RowDefinitions temp = new Avalonia.Controls.RowDefinitions();
                    ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.RowDefinition>)temp).Capacity = (System.Int32)(2);
                    ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.RowDefinition>)temp).Add(new Avalonia.Controls.RowDefinition(new Avalonia.Controls.GridLength(0, Avalonia.Controls.GridUnitType.Auto)));
                    ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.RowDefinition>)temp).Add(new Avalonia.Controls.RowDefinition(new Avalonia.Controls.GridLength(0, Avalonia.Controls.GridUnitType.Auto)));
                    outer.RowDefinitions = temp;
                }
                // The spacing applies only between columns and between rows, never outside the
                // outer edge. That is why the bottom gap between rows comes from the margin below.
                outer.ColumnSpacing = 6d;
                outer.RowSpacing = 4d;
                // The 10-pixel bottom margin separates this row from the next one when several
                // rows are stacked.
                outer.Margin = new global::Avalonia.Thickness(0d, 0d, 0d, 10d);
                {
                    // Each child is added to the grid's Children before its own properties are
                    // set, and inside its own BeginInit/EndInit pair.
                    Avalonia.Controls.Controls temp = ((global::Avalonia.Controls.Panel)(outer)).Children;
                    {
                        // The account picker has no Grid.Column or Grid.Row set, so it sits in
                        // column 0, row 0 by default.
                        Avalonia.Controls.ComboBox @item = new Avalonia.Controls.ComboBox();
                        ((System.ComponentModel.ISupportInitialize)(@item)).BeginInit();
                        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)temp).Add(@item);
                        {
                            Avalonia.Controls.ComboBox target = @item;
                            // The ComboBox becomes the current parent, so the Loc extension and
                            // the item template created below see it as their parent.
                            __context.PushParent(target);
                            // Accounts is read from the page view model, reached through the same
                            // ancestor chain as the remove button, since the row's data context is
                            // an EntryLine.
                            __context.ProvideTargetProperty = Avalonia.Controls.ItemsControl.ItemsSourceProperty;
                            // The path needs the nearest UserControl ancestor's DataContext to be
                            // a MainViewModel whose CurrentPage is a LedgerPageViewModel. Each
                            // step has no setter, so the list is read-only from here. It is read
                            // again when CurrentPage or Accounts raises a change.
                            target.Bind(Avalonia.Controls.ItemsControl.ItemsSourceProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                .Ancestor(typeof(Avalonia.Controls.UserControl), 0)
                                .Property(global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                                .TypeCast<global::TrailApp.ViewModels.MainViewModel>()
                                .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("CurrentPage", static (o) => ((global::TrailApp.ViewModels.MainViewModel)o).CurrentPage, null, typeof(global::Avalonia.Controls.UserControl)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .TypeCast<global::TrailApp.ViewModels.Pages.LedgerPageViewModel>()
                                .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("Accounts", static (o) => ((global::TrailApp.ViewModels.Pages.LedgerPageViewModel)o).Accounts, null, typeof(global::System.Collections.Generic.IEnumerable<global::TrailApp.ViewModels.AccountChoice>)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build())
                                {
                                    
                                }.ProvideValue(__context));
                            __context.ProvideTargetProperty = null;
                            // SelectedItem is the only two-way link on the picker. The accessor
                            // both reads and writes EntryLine.Account, so choosing an entry stores
                            // that AccountChoice on the row.
                            __context.ProvideTargetProperty = Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty;
                            target.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("SelectedLeg.Account", static (o) => ((global::TrailApp.ViewModels.Pages.EntryLine)o).Account, (o, v) => ((global::TrailApp.ViewModels.Pages.EntryLine)o).Account = (global::TrailApp.ViewModels.AccountChoice)v, typeof(global::TrailApp.ViewModels.AccountChoice)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build())
                                {
                                    
                                }.ProvideValue(__context));
                            __context.ProvideTargetProperty = null;
                            ((Avalonia.Layout.Layoutable)(target)).HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch;
                            // The placeholder key is resolved by the Loc extension. Its result
                            // goes through SetOrBind, so either a binding or a plain value is
                            // accepted.
                            __context.ProvideTargetProperty = Avalonia.Controls.ComboBox.PlaceholderTextProperty;
                            SetOrBind(target, Avalonia.Controls.ComboBox.PlaceholderTextProperty, new global::TrailApp.Localization.LocExtension("posting.legAccountPlaceholder").ProvideValue(__context));
                            __context.ProvideTargetProperty = null;
                            {
                                // The template is built with the ComboBox still on the parent
                                // stack and is pushed itself while its content factory is
                                // captured.
                                DataTemplate template = new DataTemplate();
                                __context.PushParent(template);
                                // DataType restricts the template to AccountChoice items, matching
                                // the cast inside Build_44.
                                template.DataType = typeof(global::TrailApp.ViewModels.AccountChoice);
                                // Content is not built now. The function pointer to Build_44 and
                                // the current context are handed to a deferred factory, which
                                // calls Build_44 each time an item needs a visual. Each list entry
                                // therefore gets its own TextBlock.
                                template.Content = global::Avalonia.Markup.Xaml.XamlIl.Runtime.XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<global::Avalonia.Controls.Control>((nint)(delegate*<System.IServiceProvider, object>)&Build_44, __context);
                                __context.PopParent();
                                // The template is assigned only after its parent is popped, so the
                                // stack is back to the ComboBox at this point.
                                target.ItemTemplate = template;
                            }
                            // Pops the ComboBox, leaving the grid as the current parent for the
                            // next child.
                            __context.PopParent();
                        }
                        ((System.ComponentModel.ISupportInitialize)(@item)).EndInit();
                    }
                }
                {
                    Avalonia.Controls.Controls temp = ((global::Avalonia.Controls.Panel)(outer)).Children;
                    {
                        // The amount box sits in the fixed 100-pixel column next to the picker.
                        Avalonia.Controls.TextBox @item = new Avalonia.Controls.TextBox();
                        ((System.ComponentModel.ISupportInitialize)(@item)).BeginInit();
                        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)temp).Add(@item);
                        {
                            Avalonia.Controls.TextBox target = @item;
                            __context.PushParent(target);
                            // Column index 1 is the 100-pixel column; the row stays at its default
                            // of 0.
                            Avalonia.Controls.Grid.SetColumn(target, (System.Int32)(1));
                            // The Number content type is a hint to text input, such as an
                            // on-screen keyboard, and does not check what is typed.
                            global::Avalonia.Input.TextInput.TextInputOptions.SetContentType(target, global::Avalonia.Input.TextInput.TextInputContentType.Number);
                            target.TextAlignment = global::Avalonia.Media.TextAlignment.Right;
                            // Because Amount is a string on EntryLine, any text typed here,
                            // including empty or non-numeric text, is passed to the row unchanged.
                            // Parsing is left to the row or its page.
                            __context.ProvideTargetProperty = Avalonia.Controls.TextBox.TextProperty;
                            // The amount is bound as text through an accessor with a setter on
                            // EntryLine.Amount.
                            target.Bind(Avalonia.Controls.TextBox.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("Amount", static (o) => ((global::TrailApp.ViewModels.Pages.EntryLine)o).Amount, (o, v) => ((global::TrailApp.ViewModels.Pages.EntryLine)o).Amount = (global::System.String)v, typeof(global::System.String)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build())
                                {
                                    
                                }.ProvideValue(__context));
                            // The amount box uses no localized text, so it has only this one
                            // markup extension to announce.
                            __context.ProvideTargetProperty = null;
                            __context.PopParent();
                        }
                        ((System.ComponentModel.ISupportInitialize)(@item)).EndInit();
                    }
                }
                {
                    Avalonia.Controls.Controls temp = ((global::Avalonia.Controls.Panel)(outer)).Children;
                    {
                        // The remove button sits in the 44-pixel column and shows only an icon,
                        // with its label moved into a tooltip.
                        Avalonia.Controls.Button @item = new Avalonia.Controls.Button();
                        ((System.ComponentModel.ISupportInitialize)(@item)).BeginInit();
                        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)temp).Add(@item);
                        {
                            Avalonia.Controls.Button target = @item;
                            __context.PushParent(target);
                            // Column index 2 is the 44-pixel column at the right edge of row 0.
                            Avalonia.Controls.Grid.SetColumn(target, (System.Int32)(2));
                            ((Avalonia.StyledElement)(target)).Classes.Add("icon");
                            __context.ProvideTargetProperty = Avalonia.Controls.ToolTip.TipProperty;
                            // The tooltip text comes from the Loc extension through SetOrBind, the
                            // same way the picker's placeholder does.
                            SetOrBind(target, Avalonia.Controls.ToolTip.TipProperty, new global::TrailApp.Localization.LocExtension("posting.removeLeg").ProvideValue(__context));
                            __context.ProvideTargetProperty = null;
                            __context.ProvideTargetProperty = Avalonia.Controls.Button.CommandProperty;
                            // The command is looked up on the page view model through the same
                            // ancestor chain as the account list, not on the row. A single
                            // RemoveLegCommand therefore serves every row.
                            target.Bind(Avalonia.Controls.Button.CommandProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                .Ancestor(typeof(Avalonia.Controls.UserControl), 0)
                                .Property(global::Avalonia.StyledElement.DataContextProperty, global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                                .TypeCast<global::TrailApp.ViewModels.MainViewModel>()
                                .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("CurrentPage", static (o) => ((global::TrailApp.ViewModels.MainViewModel)o).CurrentPage, null, typeof(global::Avalonia.Controls.UserControl)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .TypeCast<global::TrailApp.ViewModels.Pages.LedgerPageViewModel>()
                                .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("RemoveLegCommand", static (o) => ((global::TrailApp.ViewModels.Pages.LedgerPageViewModel)o).RemoveLegCommand, null, typeof(global::System.Windows.Input.ICommand)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build())
                                {
                                    
                                }.ProvideValue(__context));
                            __context.ProvideTargetProperty = null;
                            __context.ProvideTargetProperty = Avalonia.Controls.Button.CommandParameterProperty;
                            // An extension with no path binds to the data context itself, so the
                            // parameter is this row's EntryLine. That is how the shared command
                            // knows which row to remove.
                            target.Bind(Avalonia.Controls.Button.CommandParameterProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension().ProvideValue(__context));
                            __context.ProvideTargetProperty = null;
                            {
                                // The icon is set as the button's content right after BeginInit,
                                // and it is configured while pushed as the current parent.
                                Avalonia.Controls.PathIcon icon = new Avalonia.Controls.PathIcon();
                                ((System.ComponentModel.ISupportInitialize)(icon)).BeginInit();
                                target.Content = icon;
                                {
                                    __context.PushParent(icon);
                                    __context.ProvideTargetProperty = Avalonia.Controls.PathIcon.DataProperty;
                                    // The icon geometry is looked up as the resource named
                                    // CloseIcon while the icon is the current parent. SetOrBind
                                    // then sets or binds whatever the lookup returns.
                                    SetOrBind(icon, Avalonia.Controls.PathIcon.DataProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.StaticResourceExtension("CloseIcon").ProvideValue(__context));
                                    __context.ProvideTargetProperty = null;
                                    // The icon is fixed at 14 by 14 pixels, which fits inside the
                                    // 44-pixel column.
                                    icon.Width = 14d;
                                    icon.Height = 14d;
                                    __context.PopParent();
                                }
                                ((System.ComponentModel.ISupportInitialize)(icon)).EndInit();
                            }
                            __context.PopParent();
                        }
                        ((System.ComponentModel.ISupportInitialize)(@item)).EndInit();
                    }
                }
                {
                    Avalonia.Controls.Controls temp = ((global::Avalonia.Controls.Panel)(outer)).Children;
                    {
                        // The free-text box takes the second row, under the picker and the amount.
                        Avalonia.Controls.TextBox @item = new Avalonia.Controls.TextBox();
                        ((System.ComponentModel.ISupportInitialize)(@item)).BeginInit();
                        ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)temp).Add(@item);
                        {
                            Avalonia.Controls.TextBox target = @item;
                            __context.PushParent(target);
                            // Row index 1 is the second Auto row.
                            Avalonia.Controls.Grid.SetRow(target, (System.Int32)(1));
                            // A span of 2 starting at column 0 covers the star column, the
                            // 100-pixel column and the 6 pixels between them. Column 2 of this row
                            // is left empty, below the remove button.
                            Avalonia.Controls.Grid.SetColumnSpan(target, (System.Int32)(2));
                            __context.ProvideTargetProperty = Avalonia.Controls.TextBox.PlaceholderTextProperty;
                            // The placeholder key differs from the picker's but is resolved and
                            // applied the same way.
                            SetOrBind(target, Avalonia.Controls.TextBox.PlaceholderTextProperty, new global::TrailApp.Localization.LocExtension("posting.legText").ProvideValue(__context));
                            __context.ProvideTargetProperty = null;
                            __context.ProvideTargetProperty = Avalonia.Controls.TextBox.TextProperty;
                            // Text uses the same kind of read-write accessor as Amount, writing
                            // the typed string back to EntryLine.Text.
                            target.Bind(Avalonia.Controls.TextBox.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("Text", static (o) => ((global::TrailApp.ViewModels.Pages.EntryLine)o).Text, (o, v) => ((global::TrailApp.ViewModels.Pages.EntryLine)o).Text = (global::System.String)v, typeof(global::System.String)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                .Build())
                                {
                                    
                                }.ProvideValue(__context));
                            __context.ProvideTargetProperty = null;
                            __context.PopParent();
                        }
                        ((System.ComponentModel.ISupportInitialize)(@item)).EndInit();
                    }
                }
                // Pops the grid itself, matching the push made right after the root was created,
                // so the context's stack is empty again.
                __context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(instance)).EndInit();
                // The finished grid is returned as an object. Any caller must cast it or treat it
                // as a control.
                return rootInstance;
            }
            /// <summary>
            /// Builds the picker's item visual on each call from the deferred template factory in
            /// Build_43. The context it creates comes from the provider that factory supplies, so
            /// parent lookups start at the template's position.
            /// </summary>
            public static object Build_44(System.IServiceProvider serviceProvider) {
                XamlIlContext.Context<LedgerPage> __context = CreateContext(serviceProvider);
                __context.IntermediateRoot = new Avalonia.Controls.TextBlock();
                object rootInstance = __context.IntermediateRoot;
                ((System.ComponentModel.ISupportInitialize)(rootInstance)).BeginInit();
                Avalonia.Controls.TextBlock __root = (Avalonia.Controls.TextBlock)rootInstance;
                __context.PushParent(__root);
                object instance = rootInstance;
                Avalonia.Controls.TextBlock outer = __root;
                __context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
                // DisplayName is read only, so an item's label follows the AccountChoice but never
                // changes it.
                outer.Bind(Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                    .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("DisplayName", static (o) => ((global::TrailApp.ViewModels.AccountChoice)o).DisplayName, null, typeof(global::System.String)), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build())
                    {
                        
                    }.ProvideValue(__context));
                __context.ProvideTargetProperty = null;
                __context.PopParent();
                ((System.ComponentModel.ISupportInitialize)(instance)).EndInit();
                return rootInstance;
            }
            /// <summary>
            /// Applies a markup extension's result to a property. A BindingBase is attached as a
            /// live binding. Any other value, such as a string, is stored directly. For example, a
            /// result of null fails the pattern test and is stored as null through SetValue.
            /// </summary>
            private static void SetOrBind(global::Avalonia.AvaloniaObject target, global::Avalonia.AvaloniaProperty property, object value) {
                if (value is global::Avalonia.Data.BindingBase binding)
                    target.Bind(property, binding);
                else
                    target.SetValue(property, value);
            }
        }
    }
}
