using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TrailApp.ViewModels;

namespace TrailApp.Views;

public partial class TicketSheetView : UserControl
{
    public TicketSheetView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Static, so one resolver registered once serves every sheet instance.
    /// </summary>
    private static System.Func<string, string?>? _resolveLabelName;
    public static void RegisterLabelResolver(
        System.Func<string, string?>? resolve)
    {
        _resolveLabelName = resolve;
    }

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Field labels are resolved again on each new view model, since a sheet can be rebound to
        // another ticket.
        if (_resolveLabelName != null &&
            DataContext is TicketSheetViewModel vm)
            TicketSheetViewModel.ResolveFieldNames(
                vm.Fields, _resolveLabelName);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        var root = this.VisualRoot as TopLevel;
        // While the shell reports CorpusFreeze, key presses skip the base handling entirely.
        if (root?.DataContext is AppShellViewModel s && s.CorpusFreeze) return;
        base.OnKeyDown(e);
    }

    // Opens the plain-text export corner menu.
    private void ExportPlainTextClick(object? sender, RoutedEventArgs e)
    {
        var vm = DataContext as TicketSheetViewModel;
        if (vm == null) return;
        // Labels are resolved again just before export, so the exported text carries the current
        // names.
        if (_resolveLabelName != null)
            TicketSheetViewModel.ResolveFieldNames(
                vm.Fields, _resolveLabelName);
        var stack = new StackPanel { Margin = new Avalonia.Thickness(12) };
        foreach (var c in ExportPlainText.Corners)
        {
            // Each checkbox toggles only its own corner.
            var corner = c;
            var box = new CheckBox
            {
                Content = corner.Label,
                IsChecked = vm.ExportCorners.Contains(corner),
            };
            box.IsCheckedChanged +=
                delegate { vm.ToggleExportCorner(corner); };
            stack.Children.Add(box);
        }
        stack.Children.Add(vm.ExportFromFlyout());
        var flyout = new Flyout { Content = stack };
        flyout.ShowAt((Control)sender!);
    }
}
