/*
 * Builds the view for one process slot: a list of links drawn with the "FlowLink" template, above
 * a button that adds a step. The button takes its label and parameter from the slot item, but its
 * command and editing flag come from the DataContext of the enclosing UserControl.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class ProcessesPage : UserControl
{
    private Control BuildProcessSlot()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(0, 0, 12, 0),
            Spacing = 2
        };

        var links = new ItemsControl();
        panel.Children.Add(links);
        links.Bind(ItemsControl.ItemsSourceProperty, new Binding("Links"));
        // If "FlowLink" is missing or isn't an IDataTemplate, the `as` leaves ItemTemplate null.
        links.ItemTemplate = this.FindResource("FlowLink") as IDataTemplate;

        var slot = new Button();
        panel.Children.Add(slot);
        slot.Classes.Add("slot");
        slot.Bind(ContentControl.ContentProperty, new Binding("SlotLabel"));
        // A binding with no path passes the slot item itself as the command parameter.
        slot.Bind(Button.CommandParameterProperty, new Binding());
        // FindAncestor on UserControl reaches past the item's own DataContext to the page's view
        // model.
        slot.Bind(Button.CommandProperty, new Binding("DataContext.Processes.AddStepCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });

        // The button shows only when the page is editing and the item's CanAddStep is true.
        var visible = new MultiBinding { Converter = BoolConverters.And };
        visible.Bindings.Add(new Binding("DataContext.Processes.IsEditing")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
        });
        visible.Bindings.Add(new Binding("CanAddStep"));
        slot.Bind(Visual.IsVisibleProperty, visible);

        return panel;
    }
}
