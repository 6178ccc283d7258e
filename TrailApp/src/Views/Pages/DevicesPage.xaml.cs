/*
 * Hosts the devices page: the add button navigates to the device activation route, and the back
 * button returns through the app shell. A nested helper builds list row controls in code rather
 * than markup. Each row is bound by property name to whatever item becomes its DataContext. Field
 * rows pair a label with an editable text box, and business list rows show a name, a description
 * and an edit button wired to the enclosing list.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using TrailApp.Localization;

namespace TrailApp.Views.Pages;

public partial class DevicesPage : UserControl
{
    public DevicesPage()
    {
        InitializeComponent();
    }

    private void OnAddClick(object? sender, RoutedEventArgs e)
    {
        App.NavigateTo("devices.activate");
    }

    private void OnBackClick(object? sender, RoutedEventArgs e)
    {
        App.Shell.GoBack();
    }

    private static class RowTemplates
    {
        public static Control BuildFieldRow()
        {
            // The label column is fixed at 140 pixels, and the input takes all remaining width.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("140,*"),
                ColumnSpacing = 12
            };

            var label = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            label.Bind(TextBlock.TextProperty, new Binding("Label"));
            label.BindClass("caption", new Binding("IsCaption"), null!);
            grid.Children.Add(label);

            var input = new TextBox();
            Grid.SetColumn(input, 1);
            input.Bind(TextBox.PlaceholderTextProperty, new Binding("Label"));
            // With LostFocus, Value is written back only when the box loses focus, not on every
            // keystroke.
            input.Bind(TextBox.TextProperty, new Binding("Value") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            grid.Children.Add(input);

            return grid;
        }

        public static Control BuildBusinessListRow(IServiceProvider services)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                ColumnSpacing = 8
            };
            // The minimum height is applied only when the RowHeight resource resolves to a double;
            // otherwise the row sizes to its content.
            if (Application.Current?.FindResource("RowHeight") is double rowHeight)
                grid.MinHeight = rowHeight;

            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            var name = new TextBlock();
            name.Bind(TextBlock.TextProperty, new Binding("Name"));
            if (Application.Current?.FindResource("TextBrush") is IBrush textBrush)
                name.Foreground = textBrush;
            texts.Children.Add(name);

            var description = new TextBlock { TextWrapping = TextWrapping.Wrap };
            description.Classes.Add("muted");
            description.Classes.Add("small");
            description.Bind(TextBlock.TextProperty, new Binding("Description"));
            texts.Children.Add(description);

            grid.Children.Add(texts);

            var editButton = new Button { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(editButton, 1);
            // If the localized text comes back as a binding, the button content is bound;
            // otherwise the returned value is set directly.
            var editText = new LocExtension("businessLists.edit").ProvideValue(services);
            if (editText is BindingBase editBinding)
                editButton.Bind(ContentControl.ContentProperty, editBinding);
            else
                editButton.Content = editText;
            // An empty binding passes the row's own item as the command parameter.
            editButton.Bind(Button.CommandParameterProperty, new Binding());
            // CanEdit and EditCommand are read from the nearest ancestor ItemsControl's
            // DataContext, not from the row item, so one list-level setting governs every row.
            editButton.Bind(Visual.IsVisibleProperty, new Binding("DataContext.CanEdit")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            editButton.Bind(Button.CommandProperty, new Binding("DataContext.EditCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            grid.Children.Add(editButton);

            return grid;
        }
    }
}
