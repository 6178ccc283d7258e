/*
 * Builds, in code, the control for one task row: a two-column grid with a checkbox on the left and
 * a navigation button filling the rest, whose content stacks the task text above a line of due
 * date, project and status. Every shown value comes from bindings on the row's data context, so
 * one builder serves any task item. Theme resources are looked up when the row is built; a missing
 * one leaves the default look.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace TrailApp.Views.Pages
{
    public partial class PlanPage : global::Avalonia.Controls.UserControl
    {
        private Control BuildTaskRow()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(1, GridUnitType.Star)
                }
            };
            ApplyTouchTarget(grid);

            var check = new CheckBox();
            grid.Children.Add(check);
            check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsDone"));
            check.Bind(InputElement.IsEnabledProperty, new Binding("CanToggle"));
            check.VerticalAlignment = VerticalAlignment.Center;
            ApplyTouchTarget(check);

            var button = new Button();
            grid.Children.Add(button);
            Grid.SetColumn(button, 1);
            button.Classes.Add("nav");
            button.Padding = new Thickness(4, 6, 4, 6);
            // The row's data context is the task, so the command is found on the nearest
            // UserControl ancestor's data context instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.Plan.OpenTaskCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
            });
            // An empty binding passes the whole task object as the command parameter.
            button.Bind(Button.CommandParameterProperty, new Binding());
            // Direct plus Bubble lets the menu handler run whether the request starts on the
            // button or bubbles up from its text.
            button.AddHandler(ContextRequestedEvent, TaskMenu, RoutingStrategies.Direct | RoutingStrategies.Bubble);

            var content = new StackPanel { Spacing = 2 };
            button.Content = content;

            var title = new TextBlock();
            content.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Text"));
            // Toggles the "done" style class while IsDone is true, so styles can mark finished
            // tasks.
            title.BindClass("done", new Binding("IsDone"), null);
            if (this.FindResource("TextBrush") is IBrush textBrush)
                title.Foreground = textBrush;
            title.TextWrapping = TextWrapping.Wrap;

            var details = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10
            };
            content.Children.Add(details);

            var due = new TextBlock();
            details.Children.Add(due);
            due.Classes.Add("muted");
            due.Classes.Add("small");
            due.Bind(TextBlock.TextProperty, new Binding("DueLabel"));

            var project = new TextBlock();
            details.Children.Add(project);
            project.Classes.Add("muted");
            project.Classes.Add("small");
            project.Bind(TextBlock.TextProperty, new Binding("ProjectName"));

            var status = new TextBlock();
            details.Children.Add(status);
            status.Classes.Add("caption");
            if (this.FindResource("WarmBrush") is IBrush warmBrush)
                status.Foreground = warmBrush;
            status.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));

            return grid;
        }

        private void ApplyTouchTarget(Control control)
        {
            // Only a double resource applies; any other type leaves MinHeight unchanged.
            if (this.FindResource("TouchTarget") is double touchTarget)
                control.MinHeight = touchTarget;
        }
    }
}
