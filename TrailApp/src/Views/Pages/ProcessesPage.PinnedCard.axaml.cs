/*
 * Builds a card's visual tree in code and returns it. The card has a header box showing the bound
 * Label and Name. Below it are two matching sections, one for Processes and one for Labels. Each
 * section has a caption, a muted placeholder shown only when its Has flag is false, an
 * ItemsControl of LinkItem entries, and a slot Button. Plain binding paths resolve against the
 * card's own DataContext. Paths built by FromPage reach the DataContext of the nearest UserControl
 * ancestor and read through its Library member.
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
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class ProcessesPage : UserControl
{
    private partial class XamlClosure_28
    {
        /// <summary>
        /// Each call creates a new card. The same provider is captured by both item templates, so
        /// Build_30 and Build_31 run once per realized item with it, ignoring the template's own
        /// arguments. Each slot Button passes the card's whole DataContext as its command
        /// parameter, through the path-less Binding. It is visible only when BoolConverters.And
        /// sees both the page's Library.IsDropTarget and the card's own visibility flag as true.
        /// </summary>
        public static object Build_29(IServiceProvider provider)
        {
            // The outer Border's right and bottom margins of 12 space cards apart. Top alignment
            // keeps a card from stretching to the height of a taller neighbor.
            var card = new Border()
            {
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 12, 12),
                Child = new StackPanel()
                {
                    Spacing = 6,
                    Children =
                    {
                        new Border()
                        {
                            // Static resources are looked up through the provider while the card
                            // is built, not tracked afterwards. The provider must therefore reach
                            // a scope that defines RaisedBrush, ControlRadius and
                            // ProcessesAccentBrush.
                            [Border.BackgroundProperty] = new StaticResourceExtension("RaisedBrush").ProvideValue(provider),
                            [Border.CornerRadiusProperty] = new StaticResourceExtension("ControlRadius").ProvideValue(provider),
                            Padding = new Thickness(12, 10, 12, 10),
                            Child = new StackPanel()
                            {
                                Spacing = 0,
                                Children =
                                {
                                    new TextBlock()
                                    {
                                        // The style classes small, title, caption, muted and slot
                                        // select styles defined outside this code.
                                        Classes = { "small" },
                                        [TextBlock.ForegroundProperty] = new StaticResourceExtension("ProcessesAccentBrush").ProvideValue(provider),
                                        [!TextBlock.TextProperty] = new Binding("Label")
                                    },
                                    new TextBlock()
                                    {
                                        Classes = { "title" },
                                        TextWrapping = TextWrapping.Wrap,
                                        [!TextBlock.TextProperty] = new Binding("Name")
                                    }
                                }
                            }
                        },
                        new TextBlock()
                        {
                            Classes = { "caption" },
                            Margin = new Thickness(8, 6, 0, 0),
                            [!TextBlock.TextProperty] = FromPage("Library.ProcessesCaption")
                        },
                        new TextBlock()
                        {
                            Classes = { "muted", "small" },
                            Margin = new Thickness(8, 0, 0, 0),
                            [!TextBlock.TextProperty] = AsBinding(new LocExtension("processes.none").ProvideValue(provider)),
                            [!Visual.IsVisibleProperty] = new Binding("!HasProcesses")
                        },
                        new ItemsControl()
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Processes"),
                            ItemTemplate = new FuncDataTemplate<LinkItem>((_, _) => (Control)Build_30(provider))
                        },
                        new Button()
                        {
                            Classes = { "slot" },
                            [!ContentControl.ContentProperty] = new Binding("NewProcessName"),
                            [!Button.CommandParameterProperty] = new Binding(),
                            [!Button.CommandProperty] = FromPage("Library.AddProcessCommand"),
                            [!Visual.IsVisibleProperty] = new MultiBinding()
                            {
                                Converter = BoolConverters.And,
                                Bindings =
                                {
                                    FromPage("Library.IsDropTarget"),
                                    new Binding("ProcessCommandVisible"),
                                }
                            },
                        },
                        new TextBlock()
                        {
                            Classes = { "caption" },
                            Margin = new Thickness(8, 6, 0, 0),
                            [!TextBlock.TextProperty] = FromPage("Library.ProcessLabelsCaption")
                        },
                        new TextBlock()
                        {
                            Classes = { "muted", "small" },
                            Margin = new Thickness(8, 0, 0, 0),
                            [!TextBlock.TextProperty] = AsBinding(new LocExtension("processes.none").ProvideValue(provider)),
                            [!Visual.IsVisibleProperty] = new Binding("!HasLabels")
                        },
                        new ItemsControl()
                        {
                            [!ItemsControl.ItemsSourceProperty] = new Binding("Labels"),
                            ItemTemplate = new FuncDataTemplate<LinkItem>((_, _) => (Control)Build_31(provider))
                        },
                        new Button()
                        {
                            Classes = { "slot" },
                            [!ContentControl.ContentProperty] = new Binding("NewLabelName"),
                            [!Button.CommandParameterProperty] = new Binding(),
                            [!Button.CommandProperty] = FromPage("Library.AddLabelCommand"),
                            [!Visual.IsVisibleProperty] = new MultiBinding()
                            {
                                Converter = BoolConverters.And,
                                Bindings =
                                {
                                    FromPage("Library.IsDropTarget"),
                                    new Binding("LabelCommandVisible"),
                                }
                            },
                        }
                    }
                }
            };
            // The card class is added after the initializer. This lets styles matching .card apply
            // to the outer Border.
            card.Classes.Add("card");
            // Returned as object to fit the builder signature, so the caller casts it back to a
            // control.
            return card;
        }

        /// <summary>
        /// For example, FromPage("Library.AddProcessCommand") yields the path
        /// DataContext.Library.AddProcessCommand, taken from the closest UserControl above the
        /// card. Until the card is attached under such an ancestor, these bindings have no source.
        /// </summary>
        private static Binding FromPage(string path)
        {
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }

        private static BindingBase AsBinding(object? value)
        {
            // LocExtension.ProvideValue may hand back either a binding or a plain value. A binding
            // is used as is. Anything else is wrapped as a path-less Binding whose Source is that
            // value, so the target receives the value itself.
            return value as BindingBase ?? new Binding { Source = value };
        }
    }
}
