/*
 * Loads the page's XAML, then after initialization queues a background-priority calendar load on
 * the main view model so the page displays first.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace TrailApp.Views.Pages;

public partial class PlanPage : UserControl
{
    public PlanPage()
    {
        AvaloniaXamlLoader.Load(this);
    }

    protected override void OnInitialized()
    {
        base.OnInitialized();
        // Defer after startup/layout so the page is shown immediately.
        Dispatcher.UIThread.Post(() =>
        {
            // Does nothing if the data context isn't a MainViewModel; the load task is discarded,
            // so nothing here awaits it.
            if (DataContext is ViewModels.MainViewModel vm)
                _ = vm.Calendar.LoadAsync();
        },
        DispatcherPriority.Background);
    }
}
