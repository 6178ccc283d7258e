/*
 * Builds the visual tree for one day card on the plan page: a bordered card holding a header
 * button and a list of trip lines. The header's command is taken from the MainViewModel of the
 * enclosing UserControl, while its parameter, dot colour, title, caption and the trip list are all
 * bound to the card's own data context. Two local helpers keep this short: one looks up static
 * resources and one builds single-property compiled bindings. Each trip line is built later, per
 * item, by Build_7.
 */
#pragma warning disable 1591
#nullable enable

namespace TrailApp.Views.Pages
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Shapes;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Data.Core;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using Avalonia.Markup.Xaml.Templates;
    using Avalonia.Markup.Xaml.XamlIl.Runtime;
    using Avalonia.Media;
    using TrailApp.ViewModels;

    public partial class PlanPage : UserControl
    {
        private partial class XamlClosure_21
        {
            public static unsafe object Build_6(IServiceProvider services)
            {
                // Looks up a static resource by key through the same service provider. Sizes and
                // brushes such as TouchTarget therefore come from the surrounding resource
                // dictionaries rather than from numbers written here.
                object? Resource(string key) => new StaticResourceExtension(key).ProvideValue(services);

                // Creates a compiled binding one property deep on the current data context, read
                // through property-change notification. The converter is set only when one is
                // passed, so a call without a converter passes values through unchanged.
                CompiledBinding BindTo(IPropertyInfo property, IValueConverter? converter = null)
                {
                    var extension = new CompiledBindingExtension(new CompiledBindingPathBuilder()
                        .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                        .Build());
                    if (converter != null)
                        extension.Converter = converter;
                    return extension.ProvideValue(services);
                }

                // The bottom margin of 12 is the gap between this card and the next one stacked
                // below it.
                var card = new Border { Margin = new Thickness(0, 0, 0, 12) };
                card.Classes.Add("card");

                var panel = new StackPanel { Spacing = 6 };
                card.Child = panel;

                var button = new Button { Padding = new Thickness(0) };
                button.Classes.Add("nav");
                panel.Children.Add(button);
                // The minimum height comes from the TouchTarget resource, so changing that
                // resource changes this button's height.
                button.SetValue(Layoutable.MinHeightProperty, Resource("TouchTarget"));

                // Goes up to the nearest UserControl ancestor, reads its DataContext as a
                // MainViewModel, then follows two properties to reach the command. The command
                // therefore comes from the page's view model, not from the card's own item.
                var commandPath = new CompiledBindingPathBuilder()
                    .Ancestor(typeof(UserControl), 0)
                    .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<MainViewModel>()
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.adst(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Property(CompiledAvaloniaXaml.XamlIlHelpers.adwe(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build();
                button.Bind(Button.CommandProperty, new CompiledBindingExtension(commandPath).ProvideValue(services));
                // The parameter is bound to the card's own data context, so the command taken from
                // the page receives a value from this particular card.
                button.Bind(Button.CommandParameterProperty, BindTo(CompiledAvaloniaXaml.XamlIlHelpers.adwh()));

                // The dot and the caption take only the width they need, and the title fills
                // whatever width remains between them.
                var header = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                    ColumnSpacing = 8,
                };
                button.Content = header;

                var dot = new Ellipse { VerticalAlignment = VerticalAlignment.Center };
                header.Children.Add(dot);
                // Width and height use the same resource, so the ellipse is drawn as a circle.
                dot.SetValue(Layoutable.WidthProperty, Resource("CalendarDot"));
                dot.SetValue(Layoutable.HeightProperty, Resource("CalendarDot"));
                // CalendarBrush.Instance turns the bound value into the brush that fills the dot.
                dot.Bind(Shape.FillProperty, BindTo(CompiledAvaloniaXaml.XamlIlHelpers.adwk(), CalendarBrush.Instance));

                var title = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                title.Classes.Add("title");
                Grid.SetColumn(title, 1);
                header.Children.Add(title);
                title.SetValue(TextBlock.ForegroundProperty, Resource("TripsAccentBrush"));
                // The title sits in the star column and wraps, so long text makes the header
                // taller instead of pushing the caption out of view.
                title.Bind(TextBlock.TextProperty, BindTo(CompiledAvaloniaXaml.XamlIlHelpers.adwn()));

                var caption = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
                caption.Classes.Add("caption");
                Grid.SetColumn(caption, 2);
                header.Children.Add(caption);
                caption.Bind(TextBlock.TextProperty, BindTo(CompiledAvaloniaXaml.XamlIlHelpers.adwq()));
                // While the caption is hidden it measures as zero, so its Auto column takes no
                // width.
                caption.Bind(Visual.IsVisibleProperty, BindTo(CompiledAvaloniaXaml.XamlIlHelpers.adws()));

                var trips = new ItemsControl();
                panel.Children.Add(trips);
                trips.Bind(ItemsControl.ItemsSourceProperty, BindTo(CompiledAvaloniaXaml.XamlIlHelpers.adwv()));
                trips.Bind(Visual.IsVisibleProperty, BindTo(CompiledAvaloniaXaml.XamlIlHelpers.adwx()));
                // Each item is shown with a template for PlanTripLine whose content is built on
                // demand by Build_7, using the same services as this card.
                trips.ItemTemplate = new DataTemplate
                {
                    DataType = typeof(PlanTripLine),
                    Content = XamlIlRuntimeHelpers.DeferredTransformationFactoryV3<Control>(
                        (nint)(delegate*<IServiceProvider, object>)&Build_7, services),
                };

                return card;
            }
        }
    }
}
#pragma warning restore 1591
