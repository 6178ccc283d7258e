/*
 * Builds, in code, the visual trees for the item templates of a trip page: a clickable line card,
 * a wrap panel for laying out items, a photo card with a caption, and a plain text line. Each
 * Build method creates a context from the service provider it receives, constructs its controls,
 * sets their layout, and attaches compiled bindings whose paths are assembled step by step. The
 * method returns the root control it built. Brushes and radii are bound to resource observables
 * rather than set as fixed values.
 */
#pragma warning disable 1591
namespace TrailApp.Views.Pages {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Data.Core;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using Avalonia.Media;
    using CompiledAvaloniaXaml;
    using TrailApp.ViewModels;
    
    
    /// <summary>
    /// TripView
    /// </summary>
    public partial class TripView : UserControl {
        private partial class XamlClosure_41 {
            /// <summary>
            /// Turns a one-step path, which reads a single property through change notification on
            /// the current data, into a binding tied to the given context. Each text binding below
            /// and the image binding go through this helper.
            /// </summary>
            private static CompiledBinding CreatePropertyBinding(IServiceProvider context, IPropertyInfo property) {
                CompiledBindingPath path = new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                return new CompiledBindingExtension(path).ProvideValue(context);
            }

            public static object Build_13(IServiceProvider param) {
                var context = CreateContext(param);

                Button button = new Button();
                button.Classes.Add("line");
                // The Not step inverts the boolean read by the following property. A false value
                // therefore becomes true and adds the "untaken" class.
                CompiledBindingPath untakenPath = new CompiledBindingPathBuilder()
                    .Not()
                    .Property(XamlIlHelpers.aipw(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                // BindClass keeps the class in step with the bound value, so it is removed again
                // when the value turns false.
                button.BindClass("untaken", new CompiledBindingExtension(untakenPath).ProvideValue(context), null);
                button.Margin = new Thickness(0, 0, 0, 6);
                // Binding to the resource observable instead of copying a value lets the
                // background and corner radius follow any later change to those resource entries.
                button.Bind(TemplatedControl.BackgroundProperty, button.GetResourceObservable("SurfaceBrush"));
                button.Bind(TemplatedControl.CornerRadiusProperty, button.GetResourceObservable("CardRadius"));
                button.Padding = new Thickness(14, 10, 14, 10);
                // The command does not come from the item. The path walks up to the nearest
                // UserControl ancestor (level 0), reads its DataContext, casts it to
                // MainViewModel, then follows two properties. Every item's button therefore shares
                // the one command held on the page's view model.
                CompiledBindingPath commandPath = new CompiledBindingPathBuilder()
                    .Ancestor(typeof(UserControl), 0)
                    .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<MainViewModel>()
                    .Property(XamlIlHelpers.aheh(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Property(XamlIlHelpers.aipy(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                button.Bind(Button.CommandProperty, new CompiledBindingExtension(commandPath).ProvideValue(context));
                // A binding with no path yields the data item itself, so the clicked item becomes
                // the command parameter.
                button.Bind(Button.CommandParameterProperty, new CompiledBindingExtension().ProvideValue(context));

                // "*,Auto" gives the text column all remaining width and the second column only
                // what its content needs, with 12 pixels between them.
                Grid grid = new Grid {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 12
                };
                button.Content = grid;

                StackPanel textPanel = new StackPanel { Spacing = 2 };
                grid.Children.Add(textPanel);

                TextBlock titleText = new TextBlock {
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                };
                textPanel.Children.Add(titleText);
                titleText.Bind(TextBlock.TextProperty, CreatePropertyBinding(context, XamlIlHelpers.aiqb()));

                TextBlock detailText = new TextBlock { TextWrapping = TextWrapping.Wrap };
                detailText.Classes.Add("muted");
                detailText.Classes.Add("small");
                textPanel.Children.Add(detailText);
                detailText.Bind(TextBlock.TextProperty, CreatePropertyBinding(context, XamlIlHelpers.aiqe()));

                StackPanel figurePanel = new StackPanel {
                    Spacing = 2,
                    HorizontalAlignment = HorizontalAlignment.Right
                };
                // Column 1 is the Auto column, which pins the figure and caption to the right
                // edge.
                Grid.SetColumn(figurePanel, 1);
                grid.Children.Add(figurePanel);

                TextBlock figureText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
                figureText.Classes.Add("figure");
                figurePanel.Children.Add(figureText);
                figureText.Bind(TextBlock.TextProperty, CreatePropertyBinding(context, XamlIlHelpers.aiqh()));

                TextBlock captionText = new TextBlock { HorizontalAlignment = HorizontalAlignment.Right };
                captionText.Classes.Add("caption");
                figurePanel.Children.Add(captionText);
                captionText.Bind(TextBlock.TextProperty, CreatePropertyBinding(context, XamlIlHelpers.aiqk()));

                return button;
            }
            public static object Build_14(IServiceProvider param) {
                WrapPanel panel = new WrapPanel();
                // Setting the spacing at Template priority rather than as a local value means a
                // local value set on the panel still takes precedence over these 10-pixel
                // defaults.
                panel.SetValue(WrapPanel.ItemSpacingProperty, 10d, BindingPriority.Template);
                panel.SetValue(WrapPanel.LineSpacingProperty, 10d, BindingPriority.Template);
                return panel;
            }
            public static object Build_15(IServiceProvider param) {
                var context = CreateContext(param);

                // The fixed 250-pixel width and the 165-pixel frame height below give every card
                // the same outer size.
                StackPanel card = new StackPanel {
                    Width = 250,
                    Spacing = 4
                };

                // ClipToBounds keeps the image from drawing past the frame.
                Border frame = new Border {
                    CornerRadius = new CornerRadius(6),
                    ClipToBounds = true,
                    Height = 165
                };
                card.Children.Add(frame);
                frame.Bind(Border.BackgroundProperty, frame.GetResourceObservable("RaisedBrush"));

                Image image = new Image();
                frame.Child = image;
                image.Bind(Picture.FileProperty, CreatePropertyBinding(context, XamlIlHelpers.xdp()));
                // UniformToFill scales the image to cover the whole frame while keeping its aspect
                // ratio, and the frame's clip hides any overflow.
                image.Stretch = Stretch.UniformToFill;

                TextBlock captionText = new TextBlock { TextWrapping = TextWrapping.Wrap };
                captionText.Classes.Add("muted");
                captionText.Classes.Add("small");
                card.Children.Add(captionText);
                captionText.Bind(TextBlock.TextProperty, CreatePropertyBinding(context, XamlIlHelpers.aigv()));
                // Visibility has its own binding, so the caption can be hidden while its text
                // binding stays in place.
                captionText.Bind(Visual.IsVisibleProperty, CreatePropertyBinding(context, XamlIlHelpers.aigx()));

                return card;
            }
            public static object Build_16(IServiceProvider param) {
                var context = CreateContext(param);

                TextBlock lineText = new TextBlock {
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 2)
                };
                // A pathless binding shows the item itself as the text.
                lineText.Bind(TextBlock.TextProperty, new CompiledBindingExtension().ProvideValue(context));
                return lineText;
            }
        }
    }
}
#pragma warning restore 1591
