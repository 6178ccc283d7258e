using System;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using TrailApp.Services;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

public partial class SafePage : UserControl
{
    public SafePage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// async void suits an event handler, so failures must be caught here; nothing awaits this
    /// method.
    /// </summary>
    private async void Copy(object sender, RoutedEventArgs e)
    {
        // Handler exits silently unless every piece is present: view model, a control sender, a
        // string Tag used as the entry key, and a clipboard from the top level.
        if (this.DataContext is not MainViewModel m
            || sender is not Control c
            || c.Tag is not string s
            || TopLevel.GetTopLevel(this)?.Clipboard is not { } b)
            return;

        try
        {
            await b.SetTextAsync(m.Safe.ValueToCopy(s));
        }
        catch (Exception ex)
        {
            // Copy failures are logged rather than rethrown, keeping the page usable.
            Problems.Log(ex);
        }
    }
}
