/*
 * Builds, in code, the controls for one item of a plan list: an entry button with a caption and
 * title, a link button showing a name, and a label/value detail row. Text is bound by path to the
 * item set as each control's DataContext. Button commands are bound through the nearest
 * UserControl ancestor's DataContext, and the item itself is passed as the command parameter.
 */
#pragma warning disable 1591

namespace TrailApp.Views.Pages
{
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Input;
    using Avalonia.Interactivity;
    using Avalonia.Layout;
    using Avalonia.Media;

    public partial class PlanPage : UserControl
    {
        private Control BuildEntryButton()
        {
            var button = new Button { Padding = new Thickness(8, 6, 8, 6) };
            button.Classes.Add("nav");
            // The button's own DataContext is the item, so the command has to be looked up on the
            // data context of an enclosing UserControl.
            button.Bind(Button.CommandProperty, CreateMainViewModelBinding("Plan.OpenEntryCommand"));
            // A Binding with no path binds to the DataContext itself, so the command receives the
            // row's item.
            button.Bind(Button.CommandParameterProperty, new Binding());
            // This handles context requests that target the button or bubble up from its children,
            // but not ones already marked handled.
            button.AddHandler(
                InputElement.ContextRequestedEvent,
                new EventHandler<ContextRequestedEventArgs>(EntryMenu),
                RoutingStrategies.Direct | RoutingStrategies.Bubble,
                false);

            // The caption gets a fixed 110-pixel column, and the title fills the remaining width.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*") };
            button.Content = grid;

            grid.Children.Add(CreateCaption("Caption"));

            var title = CreateValue("Title");
            Grid.SetColumn(title, 1);
            grid.Children.Add(title);

            return button;
        }

        private Control BuildLinkButton()
        {
            var button = new Button
            {
                Padding = new Thickness(8, 6, 8, 6),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            button.Classes.Add("nav");
            button.Bind(Button.CommandProperty, CreateMainViewModelBinding("Plan.OpenLinkCommand"));
            button.Bind(Button.CommandParameterProperty, new Binding());

            button.Content = CreateValue("Name");

            return button;
        }

        private Control BuildDetailRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("96,*"),
                Margin = new Thickness(8, 6, 8, 6)
            };

            grid.Children.Add(CreateCaption("Label"));

            var value = CreateValue("Value");
            Grid.SetColumn(value, 1);
            grid.Children.Add(value);

            return grid;
        }

        private static Binding CreateMainViewModelBinding(string path)
        {
            // FindAncestor stops at the nearest UserControl above the control, so
            // "Plan.OpenEntryCommand" is read from that control's DataContext.
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }

        private static TextBlock CreateCaption(string path)
        {
            var caption = new TextBlock();
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty, new Binding(path));
            return caption;
        }

        private TextBlock CreateValue(string path)
        {
            var text = new TextBlock();
            text.Bind(TextBlock.TextProperty, new Binding(path));
            // If the resource is missing or is not a brush, the foreground is left to styles.
            if (this.FindResource("TextBrush") is IBrush brush)
            {
                text.Foreground = brush;
            }
            text.TextWrapping = TextWrapping.Wrap;
            return text;
        }
    }
}

#pragma warning restore 1591
