/*
 * Builds the visual tree for one money-list card: a clickable button whose content is a grid
 * showing the list's name, total, summary text and open amount, plus a wrapping row of action
 * buttons. Values that describe the card come from the item the template is applied to, read as
 * ListViewModel or MoneyListViewModel. Commands and most enabled states are reached by climbing to
 * the nearest enclosing UserControl and walking its MainViewModel through HomeViewModel and
 * SelectedList. Each control is created, put into initialization, attached to its parent, pushed
 * onto the builder's parent stack, configured, popped and then ended, innermost first. The
 * finished root button is returned.
 */
#pragma warning disable CA1416
#pragma warning disable 0169, 0414, 0649
#nullable enable
#nullable disable annotations
#nullable disable warnings

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TrailApp.Localization;
using System;
using System.Runtime.CompilerServices;
using CompiledAvaloniaXaml;

#nullable restore
#pragma warning disable CS1591, CS0169, CS8618, CS0649
namespace TrailApp.Views.Pages;
public partial class MoneyLists : global::Avalonia.Controls.UserControl
{
    private partial class XamlClosure_14
    {
        /// <summary>
        /// Builds one card from scratch on each call and returns the root Button as object. The
        /// service provider is handed to CreateContext, and every binding below resolves its value
        /// through the resulting builder. Per-item data comes from the DataContext the card
        /// receives from where the template is used, not from anything passed in here.
        /// </summary>
        public static object Build_4(global::System.IServiceProvider serviceProvider)
        {
            // Every ProvideValue call and every Push/PopParent below goes through this one
            // context, so it must exist before any control is configured.
            var builder = CreateContext(serviceProvider);
            // The root is stored on the context as IntermediateRoot before any child exists.
            // Bindings created further down can then be resolved against a context that already
            // knows the top of the tree.
            builder.IntermediateRoot = new global::Avalonia.Controls.Button();
            // The root stays in initialization from here until the EndInit just before the return.
            // Every nested control's BeginInit and EndInit pair falls inside this span.
            var cardInit = ((global::System.ComponentModel.ISupportInitialize)(builder.IntermediateRoot));
            cardInit.BeginInit();
            // Typed handle to the same object as IntermediateRoot. All later card settings go
            // through this variable.
            var card = (global::Avalonia.Controls.Button)(builder.IntermediateRoot);
            {
                // The card is the first entry on the parent stack. The matching PopParent comes
                // only after the grid and all its children are finished, so the card stays the
                // outermost parent for every nested binding.
                builder.PushParent(card);
                ((global::Avalonia.StyledElement)(card)).Classes.Add("moneyCard");
                ((global::Avalonia.AvaloniaObject)(card)).Bind(global::Avalonia.Controls.Button.CommandProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                    .Ancestor(typeof(global::Avalonia.Controls.UserControl), 0)
                    .Property(global::Avalonia.StyledElement.DataContextProperty,
                        global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<global::TrailApp.ViewModels.MainViewModel>()
                    .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("HomeViewModel", (target) => ((global::TrailApp.ViewModels.MainViewModel)target).HomeViewModel, default(global::System.Action<object, object?>), typeof(global::TrailApp.ViewModels.HomeViewModel)),
                        global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("SelectedList", (target) => ((global::TrailApp.ViewModels.HomeViewModel)target).SelectedList, default(global::System.Action<object, object?>), typeof(global::TrailApp.ViewModels.ListViewModel)),
                        global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("OpenListCommand", (target) => ((global::TrailApp.ViewModels.ZoomableViewModelBase)target).OpenListCommand, default(global::System.Action<object, object?>), typeof(global::System.Windows.Input.ICommand)),
                        global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build())
                    .ProvideValue(builder));
                ((global::Avalonia.AvaloniaObject)(card)).Bind(global::Avalonia.Controls.Button.CommandParameterProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension().ProvideValue(builder));
                // A single grid holds all visible card content: the name, total, info text, open
                // amount and the action row. It is assigned as the button's Content right after
                // BeginInit, so it joins the tree before any of its own children are added.
                var grid = new global::Avalonia.Controls.Grid();
                {
                    // The grid's EndInit runs only after all five children have ended, so child
                    // initialization always finishes before the grid's does.
                    var gridInit = ((global::System.ComponentModel.ISupportInitialize)(grid));
                    gridInit.BeginInit();
                    ((global::Avalonia.Controls.ContentControl)(card)).Content = grid;
                    {
                        builder.PushParent(grid);
                        // Two columns: a star column that takes the leftover width, and an Auto
                        // column sized to its widest cell. Worked example: on a 300-pixel-wide
                        // card whose total text measures 80, column 1 gets 80, ColumnSpacing takes
                        // 12, and column 0 gets 300 − 80 − 12 = 208.
                        grid.ColumnDefinitions = new global::Avalonia.Controls.ColumnDefinitions()
                        {
                            new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(1, global::Avalonia.Controls.GridUnitType.Star)),
                            new global::Avalonia.Controls.ColumnDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)),
                        };
                        // Three Auto rows, each as tall as its tallest content. Row 0 holds name
                        // and total, row 1 holds info and open amount, and row 2 holds the action
                        // buttons. A row whose cells are all hidden or empty collapses to zero
                        // height.
                        grid.RowDefinitions = new global::Avalonia.Controls.RowDefinitions()
                        {
                            new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)),
                            new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)),
                            new global::Avalonia.Controls.RowDefinition(new global::Avalonia.Controls.GridLength(0, global::Avalonia.Controls.GridUnitType.Auto)),
                        };
                        // The gap is only inserted between the two columns. It counts against the
                        // star column's share, as in the 208-pixel example above.
                        grid.ColumnSpacing = 12D;
                        // Placed at row 0, column 0 because no SetRow or SetColumn call is made.
                        // It is the only cell in the star column on the first row.
                        var nameText = new global::Avalonia.Controls.TextBlock();
                        {
                            var nameTextInit = ((global::System.ComponentModel.ISupportInitialize)(nameText));
                            nameTextInit.BeginInit();
                            // Each child is added to the grid before its own properties are set.
                            // This lets bindings and classes applied while the child is pushed see
                            // it already inside the tree.
                            grid.Children.Add(nameText);
                            {
                                // Push and pop wrap only the configuration of this text block. The
                                // stack therefore returns to the grid before the next sibling is
                                // created.
                                builder.PushParent(nameText);
                                ((global::Avalonia.StyledElement)(nameText)).Classes.Add("title");
                                // The name is cut with an ellipsis instead of wrapping, so a long
                                // name cannot push row 0 taller. It is clipped to whatever width
                                // the star column has left, such as 208 in the example.
                                nameText.TextTrimming = global::Avalonia.Media.TextTrimming.CharacterEllipsis;
                                ((global::Avalonia.AvaloniaObject)(nameText)).Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                    .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("Name", (target) => ((global::TrailApp.ViewModels.ListViewModel)target).Name, default(global::System.Action<object, object?>), typeof(string)),
                                        global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                    .Build())
                                    .ProvideValue(builder));
                                // Pops exactly the entry pushed for this text block. Leaving it on
                                // the stack would make the context report it as the parent while
                                // the next sibling is being configured.
                                builder.PopParent();
                            }
                            // Ends this block's initialization while the grid is still
                            // initializing. Inner controls always finish first.
                            nameTextInit.EndInit();
                        }
                        // The total sits on row 0 in the Auto column. Together with the open
                        // amount below it, it decides how wide column 1 becomes.
                        var totalText = new global::Avalonia.Controls.TextBlock();
                        {
                            var totalTextInit = ((global::System.ComponentModel.ISupportInitialize)(totalText));
                            totalTextInit.BeginInit();
                            grid.Children.Add(totalText);
                            {
                                builder.PushParent(totalText);
                                // Column 1 is set explicitly; the row stays at the default 0. The
                                // text is therefore top-right, opposite the name.
                                global::Avalonia.Controls.Grid.SetColumn(totalText, 1);
                                ((global::Avalonia.StyledElement)(totalText)).Classes.Add("title");
                                ((global::Avalonia.StyledElement)(totalText)).Classes.Add("figure");
                                ((global::Avalonia.StyledElement)(totalText)).BindClass("warn",
                                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                        .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("HasOverdue", (target) => ((global::TrailApp.ViewModels.MoneyListViewModel)target).HasOverdue, default(global::System.Action<object, object?>), typeof(bool)),
                                            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build())
                                    .ProvideValue(builder), null);
                                ((global::Avalonia.StyledElement)(totalText)).BindClass("good",
                                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                        .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("AllPaid", (target) => ((global::TrailApp.ViewModels.MoneyListViewModel)target).AllPaid, default(global::System.Action<object, object?>), typeof(bool)),
                                            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build())
                                    .ProvideValue(builder), null);
                                // Right alignment keeps the total flush with the card's right
                                // edge. When the open amount below is wider and widens column 1,
                                // the total still lines up on the right.
                                totalText.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right;
                                ((global::Avalonia.AvaloniaObject)(totalText)).Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                    .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("TotalLabel", (target) => ((global::TrailApp.ViewModels.MoneyListViewModel)target).TotalLabel, default(global::System.Action<object, object?>), typeof(string)),
                                        global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                    .Build())
                                    .ProvideValue(builder));
                                // Balances the push made for the total text. Classes, bindings and
                                // alignment are all set while it is the current parent.
                                builder.PopParent();
                            }
                            totalTextInit.EndInit();
                        }
                        // Summary line under the name, in the star column, with the muted and
                        // small classes. It is the only text in the card that wraps.
                        var infoText = new global::Avalonia.Controls.TextBlock();
                        {
                            var infoTextInit = ((global::System.ComponentModel.ISupportInitialize)(infoText));
                            infoTextInit.BeginInit();
                            grid.Children.Add(infoText);
                            {
                                builder.PushParent(infoText);
                                // Only the row is set, so the column stays 0. A wrapped summary
                                // grows row 1 downward rather than overlapping the open amount in
                                // column 1.
                                global::Avalonia.Controls.Grid.SetRow(infoText, 1);
                                ((global::Avalonia.StyledElement)(infoText)).Classes.Add("muted");
                                ((global::Avalonia.StyledElement)(infoText)).Classes.Add("small");
                                // Wrapping lets row 1 grow as tall as the summary needs. The open
                                // amount beside it shares that row's height.
                                infoText.TextWrapping = global::Avalonia.Media.TextWrapping.Wrap;
                                ((global::Avalonia.AvaloniaObject)(infoText)).Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                    .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("CompactInfo", (target) => ((global::TrailApp.ViewModels.MoneyListViewModel)target).CompactInfo, default(global::System.Action<object, object?>), typeof(string)),
                                        global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                    .Build())
                                    .ProvideValue(builder));
                                builder.PopParent();
                            }
                            infoTextInit.EndInit();
                        }
                        // Open-amount caption in the bottom-right cell of the text area. Its warn
                        // class follows the same HasOverdue value as the total's warn class, so
                        // both texts change together.
                        var openText = new global::Avalonia.Controls.TextBlock();
                        {
                            var openTextInit = ((global::System.ComponentModel.ISupportInitialize)(openText));
                            openTextInit.BeginInit();
                            grid.Children.Add(openText);
                            {
                                builder.PushParent(openText);
                                // Row 1 and column 1 are both set explicitly, placing this caption
                                // directly under the total in the Auto column.
                                global::Avalonia.Controls.Grid.SetRow(openText, 1);
                                global::Avalonia.Controls.Grid.SetColumn(openText, 1);
                                ((global::Avalonia.StyledElement)(openText)).Classes.Add("caption");
                                ((global::Avalonia.StyledElement)(openText)).BindClass("warn",
                                    new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                        .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("HasOverdue", (target) => ((global::TrailApp.ViewModels.MoneyListViewModel)target).HasOverdue, default(global::System.Action<object, object?>), typeof(bool)),
                                            global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                        .Build())
                                    .ProvideValue(builder), null);
                                // Right-aligned like the total, so both texts share a right edge
                                // even when their widths differ.
                                openText.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Right;
                                ((global::Avalonia.AvaloniaObject)(openText)).Bind(global::Avalonia.Controls.TextBlock.TextProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                    .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("OpenMillisLabel", (target) => ((global::TrailApp.ViewModels.MoneyListViewModel)target).OpenMillisLabel, default(global::System.Action<object, object?>), typeof(string)),
                                        global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                    .Build())
                                    .ProvideValue(builder));
                                builder.PopParent();
                            }
                            openTextInit.EndInit();
                        }
                        // The action row is a WrapPanel. When the card is too narrow to fit the
                        // buttons side by side, they flow onto further lines.
                        var actions = new global::Avalonia.Controls.WrapPanel();
                        {
                            var actionsInit = ((global::System.ComponentModel.ISupportInitialize)(actions));
                            actionsInit.BeginInit();
                            grid.Children.Add(actions);
                            {
                                builder.PushParent(actions);
                                // Row 2 is the last Auto row, so the whole action area sits below
                                // both text rows.
                                global::Avalonia.Controls.Grid.SetRow(actions, 2);
                                // Spanning both columns gives the buttons the card's full width
                                // rather than only the star column's share, such as 300 instead of
                                // 208 in the earlier example.
                                global::Avalonia.Controls.Grid.SetColumnSpan(actions, 2);
                                // The 8-pixel top margin separates the action row from the text
                                // rows. The grid sets no row spacing of its own.
                                actions.Margin = new global::Avalonia.Thickness(0, 8, 0, 0);
                                // ItemSpacing sets the horizontal gap between buttons on one line,
                                // and LineSpacing sets the vertical gap when they wrap, both 8
                                // pixels. Hidden buttons take no space.
                                actions.ItemSpacing = 8D;
                                actions.LineSpacing = 8D;
                                // The first action button. Its label and visibility come from the
                                // card's MoneyListViewModel, while its command and IsEnabled come
                                // from the HomeViewModel found through the nearest UserControl.
                                // CommandParameter is bound with an empty path, so the command
                                // receives the card's own data item.
                                var payAllButton = new global::Avalonia.Controls.Button();
                                {
                                    var payAllInit = ((global::System.ComponentModel.ISupportInitialize)(payAllButton));
                                    payAllInit.BeginInit();
                                    // Added to the WrapPanel before configuration, like the grid's
                                    // children. The panel's child order gives the on-screen order:
                                    // pay-all, then split, then document.
                                    actions.Children.Add(payAllButton);
                                    {
                                        builder.PushParent(payAllButton);
                                        ((global::Avalonia.AvaloniaObject)(payAllButton)).Bind(global::Avalonia.Controls.ContentControl.ContentProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                            .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("PayAllMaterialLabel", (target) => ((global::TrailApp.ViewModels.MoneyListViewModel)target).PayAllMaterialLabel, default(global::System.Action<object, object?>), typeof(string)),
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Build())
                                            .ProvideValue(builder));
                                        ((global::Avalonia.AvaloniaObject)(payAllButton)).Bind(global::Avalonia.Controls.Button.CommandProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                            .Ancestor(typeof(global::Avalonia.Controls.UserControl), 0)
                                            .Property(global::Avalonia.StyledElement.DataContextProperty,
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                                            .TypeCast<global::TrailApp.ViewModels.MainViewModel>()
                                            .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("HomeViewModel", (target) => ((global::TrailApp.ViewModels.MainViewModel)target).HomeViewModel, default(global::System.Action<object, object?>), typeof(global::TrailApp.ViewModels.HomeViewModel)),
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("SelectedList", (target) => ((global::TrailApp.ViewModels.HomeViewModel)target).SelectedList, default(global::System.Action<object, object?>), typeof(global::TrailApp.ViewModels.ListViewModel)),
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("PayAllLastMonthCommand", (target) => ((global::TrailApp.ViewModels.ListViewModel)target).PayAllLastMonthCommand, default(global::System.Action<object, object?>), typeof(global::System.Windows.Input.ICommand)),
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Build())
                                            .ProvideValue(builder));
                                        ((global::Avalonia.AvaloniaObject)(payAllButton)).Bind(global::Avalonia.Controls.Button.CommandParameterProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension().ProvideValue(builder));
                                        ((global::Avalonia.AvaloniaObject)(payAllButton)).Bind(global::Avalonia.Visual.IsVisibleProperty,
                                            new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                                .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("CanPayAllLastMonth", (target) => ((global::TrailApp.ViewModels.MoneyListViewModel)target).CanPayAllLastMonth, default(global::System.Action<object, object?>), typeof(bool)),
                                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                                .Build())
                                            .ProvideValue(builder));
                                        ((global::Avalonia.AvaloniaObject)(payAllButton)).Bind(global::Avalonia.Input.InputElement.IsEnabledProperty,
                                            new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                                .Ancestor(typeof(global::Avalonia.Controls.UserControl), 0)
                                                .Property(global::Avalonia.StyledElement.DataContextProperty,
                                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                                                .TypeCast<global::TrailApp.ViewModels.MainViewModel>()
                                                .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("HomeViewModel", (target) => ((global::TrailApp.ViewModels.MainViewModel)target).HomeViewModel, default(global::System.Action<object, object?>), typeof(global::TrailApp.ViewModels.HomeViewModel)),
                                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                                .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("IsBusy", (target) => ((global::TrailApp.ViewModels.HomeViewModel)target).IsBusy, default(global::System.Action<object, object?>), typeof(bool)),
                                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                                .Build())
                                            .ProvideValue(builder));
                                        // Pops the pay-all button, returning the stack to the
                                        // WrapPanel before the split button is built.
                                        builder.PopParent();
                                    }
                                    // EndInit for the pay-all button runs while the WrapPanel,
                                    // grid and card are all still initializing.
                                    payAllInit.EndInit();
                                }
                                // The second action button, wired the same way as pay-all. Its
                                // label is CreateSplitLastMonthMaterialLabel, its visibility
                                // CanCreateSplitLastMonth, and its command
                                // CreateSplitLastMonthCommand on SelectedList. The parameter is
                                // the card's data item and IsEnabled is the ancestor's
                                // HomeViewModel.IsBusy.
                                var splitButton = new global::Avalonia.Controls.Button();
                                {
                                    var splitInit = ((global::System.ComponentModel.ISupportInitialize)(splitButton));
                                    splitInit.BeginInit();
                                    actions.Children.Add(splitButton);
                                    {
                                        builder.PushParent(splitButton);
                                        ((global::Avalonia.AvaloniaObject)(splitButton)).Bind(global::Avalonia.Controls.ContentControl.ContentProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                            .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("CreateSplitLastMonthMaterialLabel", (target) => ((global::TrailApp.ViewModels.MoneyListViewModel)target).CreateSplitLastMonthMaterialLabel, default(global::System.Action<object, object?>), typeof(string)),
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Build())
                                            .ProvideValue(builder));
                                        ((global::Avalonia.AvaloniaObject)(splitButton)).Bind(global::Avalonia.Controls.Button.CommandProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                            .Ancestor(typeof(global::Avalonia.Controls.UserControl), 0)
                                            .Property(global::Avalonia.StyledElement.DataContextProperty,
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                                            .TypeCast<global::TrailApp.ViewModels.MainViewModel>()
                                            .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("HomeViewModel", (target) => ((global::TrailApp.ViewModels.MainViewModel)target).HomeViewModel, default(global::System.Action<object, object?>), typeof(global::TrailApp.ViewModels.HomeViewModel)),
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("SelectedList", (target) => ((global::TrailApp.ViewModels.HomeViewModel)target).SelectedList, default(global::System.Action<object, object?>), typeof(global::TrailApp.ViewModels.ListViewModel)),
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("CreateSplitLastMonthCommand", (target) => ((global::TrailApp.ViewModels.ListViewModel)target).CreateSplitLastMonthCommand, default(global::System.Action<object, object?>), typeof(global::System.Windows.Input.ICommand)),
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Build())
                                            .ProvideValue(builder));
                                        ((global::Avalonia.AvaloniaObject)(splitButton)).Bind(global::Avalonia.Controls.Button.CommandParameterProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension().ProvideValue(builder));
                                        ((global::Avalonia.AvaloniaObject)(splitButton)).Bind(global::Avalonia.Visual.IsVisibleProperty,
                                            new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                                .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("CanCreateSplitLastMonth", (target) => ((global::TrailApp.ViewModels.MoneyListViewModel)target).CanCreateSplitLastMonth, default(global::System.Action<object, object?>), typeof(bool)),
                                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                                .Build())
                                            .ProvideValue(builder));
                                        ((global::Avalonia.AvaloniaObject)(splitButton)).Bind(global::Avalonia.Input.InputElement.IsEnabledProperty,
                                            new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                                .Ancestor(typeof(global::Avalonia.Controls.UserControl), 0)
                                                .Property(global::Avalonia.StyledElement.DataContextProperty,
                                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                                                .TypeCast<global::TrailApp.ViewModels.MainViewModel>()
                                                .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("HomeViewModel", (target) => ((global::TrailApp.ViewModels.MainViewModel)target).HomeViewModel, default(global::System.Action<object, object?>), typeof(global::TrailApp.ViewModels.HomeViewModel)),
                                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                                .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("IsBusy", (target) => ((global::TrailApp.ViewModels.HomeViewModel)target).IsBusy, default(global::System.Action<object, object?>), typeof(bool)),
                                                    global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                                .Build())
                                            .ProvideValue(builder));
                                        builder.PopParent();
                                    }
                                    splitInit.EndInit();
                                }
                                // The document button differs from the other two. Its label is a
                                // localized resource, not a view-model string. Its IsEnabled reads
                                // HomeViewModel through the card's own MoneyListViewModel, not
                                // through the ancestor UserControl. Its CommandParameter is the
                                // item's integer Id, not the item itself.
                                var pdfButton = new global::Avalonia.Controls.Button();
                                {
                                    var pdfInit = ((global::System.ComponentModel.ISupportInitialize)(pdfButton));
                                    pdfInit.BeginInit();
                                    actions.Children.Add(pdfButton);
                                    {
                                        builder.PushParent(pdfButton);
                                        // LocExtension is given the "documents.open" key and the
                                        // same builder, so it can resolve through the context like
                                        // the compiled bindings do.
                                        var openLabel = new global::TrailApp.Localization.LocExtension("documents.open").ProvideValue(builder);
                                        // The localized value is handled two ways. A BindingBase
                                        // is bound to Content so the label can change later; any
                                        // other value is assigned to Content once.
                                        if (openLabel is global::Avalonia.Data.BindingBase openLabelBinding)
                                            ((global::Avalonia.AvaloniaObject)(pdfButton)).Bind(global::Avalonia.Controls.ContentControl.ContentProperty, openLabelBinding);
                                        else
                                            pdfButton.Content = openLabel;
                                        ((global::Avalonia.AvaloniaObject)(pdfButton)).Bind(global::Avalonia.Visual.IsVisibleProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                            .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("CanOpenSelectedMoneyListPdf", (target) => ((global::TrailApp.ViewModels.MoneyListViewModel)target).CanOpenSelectedMoneyListPdf, default(global::System.Action<object?, object?>), typeof(bool)),
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Build())
                                            .ProvideValue(builder));
                                        ((global::Avalonia.AvaloniaObject)(pdfButton)).Bind(global::Avalonia.Input.InputElement.IsEnabledProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                            .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("HomeViewModel", (target) => ((global::TrailApp.ViewModels.MoneyListViewModel)target).HomeViewModel, default(global::System.Action<object?, object?>), typeof(global::TrailApp.ViewModels.HomeViewModel)),
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("IsBusy", (target) => ((global::TrailApp.ViewModels.HomeViewModel)target).IsBusy, default(global::System.Action<object?, object?>), typeof(bool)),
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Build())
                                            .ProvideValue(builder));
                                        ((global::Avalonia.AvaloniaObject)(pdfButton)).Bind(global::Avalonia.Controls.Button.CommandProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                            .Ancestor(typeof(global::Avalonia.Controls.UserControl), 0)
                                            .Property(global::Avalonia.StyledElement.DataContextProperty,
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                                            .TypeCast<global::TrailApp.ViewModels.MainViewModel>()
                                            .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("HomeViewModel", (target) => ((global::TrailApp.ViewModels.MainViewModel)target).HomeViewModel, default(global::System.Action<object, object?>), typeof(global::TrailApp.ViewModels.HomeViewModel)),
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("SelectedList", (target) => ((global::TrailApp.ViewModels.HomeViewModel)target).SelectedList, default(global::System.Action<object, object?>), typeof(global::TrailApp.ViewModels.ListViewModel)),
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("OpenSelectedMoneyListPdfCommand", (target) => ((global::TrailApp.ViewModels.ListViewModel)target).OpenSelectedMoneyListPdfCommand, default(global::System.Action<object, object?>), typeof(global::System.Windows.Input.ICommand)),
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Build())
                                            .ProvideValue(builder));
                                        ((global::Avalonia.AvaloniaObject)(pdfButton)).Bind(global::Avalonia.Controls.Button.CommandParameterProperty, new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder()
                                            .Property(new global::Avalonia.Data.Core.ClrPropertyInfo("Id", (target) => ((global::TrailApp.ViewModels.MoneyListViewModel)target).Id, default(global::System.Action<object, object?>), typeof(int)),
                                                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                                            .Build())
                                            .ProvideValue(builder));
                                        // Pops the document button; the WrapPanel is current again
                                        // for its own closing pop.
                                        builder.PopParent();
                                    }
                                    pdfInit.EndInit();
                                }
                                // Closes the WrapPanel's push after all three buttons are ended.
                                // The grid becomes the current parent again.
                                builder.PopParent();
                            }
                            actionsInit.EndInit();
                        }
                        // Pops the grid pushed before its columns were defined, leaving only the
                        // card on the stack.
                        builder.PopParent();
                    }
                    // The grid's EndInit follows those of all its children and the action row, and
                    // comes before the card's.
                    gridInit.EndInit();
                }
                // Final pop for the card, so the parent stack is back to the depth it had before
                // this method pushed anything.
                builder.PopParent();
            }
            // Ending the root last closes the outermost initialization span after every nested
            // control has finished.
            cardInit.EndInit();
            // Returns the same object that was stored as IntermediateRoot, now with its full
            // subtree, classes and bindings in place.
            return card;
        }
    }
}
