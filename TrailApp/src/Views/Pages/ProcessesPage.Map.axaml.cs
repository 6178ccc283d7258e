using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

/// <summary>
/// Processes workspace. The actual edit form lives inside
/// <c>ProcessesViewModel.Edit</c> and is rendered by the shared
/// <see cref="TrailApp.Views.Controls.FormSectionView"/> control, which
/// picks a 1-column or 2-column layout based on the section model — this
/// view no longer rebuilds the form manually so all entities now use the
/// exact same field arrangement.
/// </summary>
public partial class ProcessesPage : UserControl
{
    public ProcessesPage()
    {
        InitializeComponent();
    }

    private MainViewModel? Main
        => TopLevel.GetTopLevel(this)?.DataContext as MainViewModel;

    /// <summary>
    /// Builds one row of the step list: a link button showing the step's
    /// title and caption, followed by move-up and move-down icon buttons.
    /// </summary>
    internal static Control BuildStepRow(IServiceProvider serviceProvider)
    {
        // Only the top edge is drawn, so stacked rows share one divider line instead of doubling
        // borders.
        var row = new Border { BorderThickness = new Thickness(0, 1, 0, 0) };
        // Resource observables keep the brush and height in step with theme changes after the row
        // is built.
        row.Bind(Border.BorderBrushProperty, row.GetResourceObservable("LineBrush"));
        row.Bind(Layoutable.MinHeightProperty, row.GetResourceObservable("RowHeight"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 4
        };
        row.Child = grid;

        var open = new Button();
        open.Classes.Add("link");
        // An empty Binding passes the row's whole step item as the parameter, so the command knows
        // which step to open.
        open.Bind(Button.CommandParameterProperty, new Binding());
        open.Bind(Button.CommandProperty, PageBinding("Processes.OpenStepCommand"));

        var text = new StackPanel { Spacing = 0 };
        var title = new TextBlock { TextWrapping = TextWrapping.Wrap };
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        text.Children.Add(title);

        var caption = new TextBlock();
        caption.Classes.Add("muted");
        caption.Classes.Add("small");
        caption.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
        text.Children.Add(caption);

        open.Content = text;
        grid.Children.Add(open);

        // Column 0 is the star column holding the link, so the two Auto columns 1 and 2 keep the
        // arrows at the right edge while the title wraps.
        grid.Children.Add(BuildMoveButton(serviceProvider, 1, "processes.edit.moveUp",
            "CanMoveUp", "Processes.MoveStepUpCommand", "ChevronUpIcon"));
        grid.Children.Add(BuildMoveButton(serviceProvider, 2, "processes.edit.moveDown",
            "CanMoveDown", "Processes.MoveStepDownCommand", "ChevronDownIcon"));

        return row;
    }

    private static Button BuildMoveButton(IServiceProvider serviceProvider, int column,
        string tipKey, string enabledPath, string commandPath, string iconKey)
    {
        var button = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(button, column);
        button.Classes.Add("icon");
        // The tooltip text is resolved once through the service provider at build time.
        ToolTip.SetTip(button, new LocExtension(tipKey).ProvideValue(serviceProvider));
        // IsEnabled follows the step's CanMoveUp or CanMoveDown flag, so the first step can't move
        // up and the last can't move down.
        button.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(Button.CommandProperty, PageBinding(commandPath));

        var icon = new PathIcon();
        icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable(iconKey));
        button.Content = icon;

        return button;
    }

    /// <summary>
    /// Resolves against the DataContext of the nearest ancestor UserControl, not the row's own
    /// item, so the Processes commands are found on the page's view model while the step stays the
    /// row's context.
    /// </summary>
    private static Binding PageBinding(string path)
        => new Binding($"DataContext.{path}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        };
}
