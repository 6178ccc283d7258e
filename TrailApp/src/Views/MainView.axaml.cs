using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Threading;
using TrailApp.ViewModels;

namespace TrailApp.Views;

/// <summary>
/// The shell on a MainViewModel: the navigation of its NavItems, the current module's page, and the
/// search, problem and quit prompts it exposes. Desktop hosts it in <see cref="MainWindow"/>; the
/// single-view and activity lifetimes host it directly.
/// </summary>
public partial class MainView : UserControl
{
    private SearchViewModel? _search;

    public MainView()
    {
        InitializeComponent();
    }

    /// <summary>The search box takes the keys as soon as the search opens.</summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (_search is not null) _search.PropertyChanged -= OnSearchChanged;
        _search = (DataContext as MainViewModel)?.Search;
        if (_search is not null) _search.PropertyChanged += OnSearchChanged;
    }

    /// <summary>The shell holds the keys from the start, so its shortcuts answer before any click.</summary>
    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        Focus();
    }

    private void OnSearchChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A closed search hands the keys back to the shell, whose row it opened is gone.
        if (e.PropertyName == nameof(SearchViewModel.IsOpen))
            Dispatcher.UIThread.Post(() => { if (_search is { IsOpen: true }) SearchBox.Focus(); else Focus(); });
    }
}
