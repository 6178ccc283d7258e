/*
 * Code-behind whose Copy click handler looks up a value in the main view model's Safe object by
 * the clicked control's string Tag and places it on the clipboard.
 */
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

    private async void Copy(object sender, RoutedEventArgs e)
    {
        // Returns without copying if the data context, sender, Tag or clipboard is not available.
        if (this.DataContext is not MainViewModel main
            || sender is not Control control
            || control.Tag is not string key
            || TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard)
            return;

        try
        {
            await clipboard.SetTextAsync(main.Safe.ValueToCopy(key));
        }
        catch (Exception ex)
        {
            Problems.Log(ex);
        }
    }
}
