/*
 * Builds in code the visual tree for one project entry on the home page: a full-width button
 * holding a header row with day and due text, then the title and course lines. Every text binding
 * resolves against the button's data context, the project item, while the click command is taken
 * from the enclosing UserControl's data context. Brushes and the minimum height are resolved as
 * static resources through the service provider passed to Build, using SetStaticResource.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace TrailApp.Views.Pages
{
    public partial class HomePage
    {
        private partial class ProjectButtonTemplate
        {
            public static object Build(IServiceProvider serviceProvider)
            {
                Button button = new Button();
                button.Classes.Add("nav");
                button.Padding = new Thickness(0.0, 0.0, 0.0, 0.0);
                button.Margin = new Thickness(0.0, 0.0, 0.0, 8.0);
                button.HorizontalAlignment = HorizontalAlignment.Stretch;
                button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                SetStaticResource(button, Button.ForegroundProperty, "TextBrush", serviceProvider);
                SetStaticResource(button, Layoutable.MinHeightProperty, "TouchTarget", serviceProvider);
                // The button's own data context is the project item, so the command is found on
                // the nearest UserControl ancestor's data context instead.
                button.Bind(Button.CommandProperty, new Binding("DataContext.CmdOpenProject")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                // A binding with no path yields the data context itself, so the command receives
                // the clicked project item as its parameter.
                button.Bind(Button.CommandParameterProperty, new Binding());

                StackPanel stackPanel = new StackPanel();
                stackPanel.Spacing = 2.0;
                button.Content = stackPanel;

                Grid grid = new Grid();
                // The star middle column takes the leftover width, pushing the due text in column
                // 2 to the right edge while the day text stays in column 0.
                grid.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");
                grid.ColumnSpacing = 8.0;
                stackPanel.Children.Add(grid);

                TextBlock dayText = new TextBlock();
                dayText.Classes.Add("muted");
                dayText.Classes.Add("small");
                dayText.Classes.Add("figure");
                dayText.VerticalAlignment = VerticalAlignment.Center;
                dayText.Bind(TextBlock.TextProperty, new Binding("Day"));
                grid.Children.Add(dayText);

                TextBlock dueText = new TextBlock();
                Grid.SetColumn(dueText, 2);
                dueText.Classes.Add("small");
                dueText.VerticalAlignment = VerticalAlignment.Center;
                dueText.Bind(TextBlock.TextProperty, new Binding("Due"));
                // The due text is shown only while HasDue is true.
                dueText.Bind(Visual.IsVisibleProperty, new Binding("HasDue"));
                SetStaticResource(dueText, TextBlock.ForegroundProperty, "WarmBrush", serviceProvider);
                grid.Children.Add(dueText);

                TextBlock titleText = new TextBlock();
                titleText.Bind(TextBlock.TextProperty, new Binding("Title"));
                titleText.TextWrapping = TextWrapping.Wrap;
                // Titles wrap to at most two lines; anything longer ends in an ellipsis.
                titleText.MaxLines = 2;
                titleText.TextTrimming = TextTrimming.CharacterEllipsis;
                stackPanel.Children.Add(titleText);

                TextBlock courseText = new TextBlock();
                courseText.Classes.Add("muted");
                courseText.Classes.Add("small");
                courseText.Bind(TextBlock.TextProperty, new Binding("Course"));
                courseText.TextTrimming = TextTrimming.CharacterEllipsis;
                stackPanel.Children.Add(courseText);

                return button;
            }

            private static void SetStaticResource(AvaloniaObject target, AvaloniaProperty property, string key, IServiceProvider serviceProvider)
            {
                object value = new StaticResourceExtension(key).ProvideValue(serviceProvider);
                // A resource that resolves to a binding must be attached with Bind, since SetValue
                // would store the binding object itself as the property value.
                if (value is BindingBase binding)
                {
                    target.Bind(property, binding);
                }
                else
                {
                    target.SetValue(property, value);
                }
            }
        }
    }
}
