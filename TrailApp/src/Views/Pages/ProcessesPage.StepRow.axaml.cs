/*
 * Builds in code the visual row for one process step: a clickable title area plus move-up and
 * move-down icon buttons. Plain bindings in the row read from the step item set as its
 * DataContext. Each button's command comes from the enclosing page through PageCommand and
 * receives that same step item as its parameter. Theme resources are looked up on the page once,
 * when a row is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class ProcessesPage : UserControl
{
    private Control BuildStepRow()
    {
        var row = new Border
        {
            BorderBrush = this.FindResource("LineBrush") as IBrush,
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        // MinHeight is set only when the RowHeight resource resolves to a double; otherwise the
        // row sizes to its content.
        if (this.FindResource("RowHeight") is double rowHeight)
            row.MinHeight = rowHeight;

        // Column 0 takes the remaining width for the open button; columns 1 and 2 hold the move-up
        // and move-down buttons added at the end.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 4
        };
        row.Child = grid;

        var openButton = new Button();
        grid.Children.Add(openButton);
        openButton.Classes.Add("link");
        openButton.BindClass("greyed", new Binding("IsGreyed"), null);
        // An empty path binds to the row's DataContext itself, so the command receives the step
        // item.
        openButton.Bind(Button.CommandParameterProperty, new Binding());
        openButton.Bind(Button.CommandProperty, PageCommand("OpenStepCommand"));

        var content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8
        };
        openButton.Content = content;

        // Both icons stay in column 0 of the content grid and overlap, so their IsVisible bindings
        // decide which one shows; the class bindings let styles choose the look for each kind.
        var kindIcon = new PathIcon();
        content.Children.Add(kindIcon);
        kindIcon.Bind(IsVisibleProperty, new Binding("HasKindIcon"));
        kindIcon.Classes.Add("kind");
        kindIcon.BindClass("pdf", new Binding("IsPdf"), null);
        kindIcon.BindClass("word", new Binding("IsWord"), null);
        kindIcon.BindClass("excel", new Binding("IsExcel"), null);
        kindIcon.BindClass("slides", new Binding("IsSlides"), null);
        kindIcon.BindClass("folder", new Binding("IsFolder"), null);
        kindIcon.BindClass("web", new Binding("IsWeb"), null);

        var appIcon = new PathIcon();
        content.Children.Add(appIcon);
        appIcon.Classes.Add("app");
        appIcon.Bind(PathIcon.DataProperty, new Binding("AppIcon"));
        appIcon.Bind(ForegroundProperty, new Binding("AppIconBrush"));
        appIcon.Bind(IsVisibleProperty, new Binding("HasAppIcon"));

        var texts = new StackPanel();
        content.Children.Add(texts);
        Grid.SetColumn(texts, 1);
        texts.VerticalAlignment = VerticalAlignment.Center;

        var title = new TextBlock();
        texts.Children.Add(title);
        title.TextWrapping = TextWrapping.Wrap;
        title.Bind(TextBlock.TextProperty, new Binding("Title"));

        var detail = new TextBlock();
        texts.Children.Add(detail);
        detail.Classes.Add("muted");
        detail.Classes.Add("small");
        detail.TextWrapping = TextWrapping.Wrap;
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));

        grid.Children.Add(BuildMoveButton(1, "processes.edit.moveUp", "MoveStepUpCommand", "ChevronUpIcon"));
        grid.Children.Add(BuildMoveButton(2, "processes.edit.moveDown", "MoveStepDownCommand", "ChevronDownIcon"));

        return row;
    }

    /// <summary>
    /// Builds one icon button for the given grid column and binds its parameter to the step item,
    /// as the open button does.
    /// </summary>
    private Button BuildMoveButton(int column, string tipKey, string commandName, string iconKey)
    {
        var button = new Button();
        Grid.SetColumn(button, column);
        button.Classes.Add("icon");
        button.VerticalAlignment = VerticalAlignment.Center;
        SetLocalizedTip(button, tipKey);
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(Button.CommandProperty, PageCommand(commandName));
        // The icon geometry is read once here; a missing or non-Geometry resource leaves Data
        // null.
        button.Content = new PathIcon { Data = this.FindResource(iconKey) as Geometry };
        return button;
    }

    /// <summary>
    /// Reads the command from the nearest UserControl ancestor's DataContext, for example
    /// DataContext.Processes.MoveStepUpCommand, so it resolves only once the button sits inside
    /// that ancestor.
    /// </summary>
    private static Binding PageCommand(string commandName) => new Binding("DataContext.Processes." + commandName)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) }
    };

    private static void SetLocalizedTip(Control control, string key)
    {
        // A null service provider is passed; a binding result is bound so the tooltip can follow
        // it, and any other value is set once as a fixed tip.
        object tip = new LocExtension(key).ProvideValue(null!);
        if (tip is BindingBase binding)
            control.Bind(ToolTip.TipProperty, binding);
        else
            ToolTip.SetTip(control, tip);
    }
}
