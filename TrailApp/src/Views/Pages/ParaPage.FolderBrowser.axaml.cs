using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using TrailApp.Models;
using TrailApp.Services;
using TrailApp.Views.Controls;
using TrailApp.ViewModels;

namespace TrailApp.Views.Pages;

/// <summary>
/// Code-behind for ParaPage.
/// Handles: keyboard handling, card and row clicks, context-menu popups
/// and picture setting.
/// </summary>
public partial class ParaPage : UserControl
{
    private MainViewModel? _vm;

    public ParaPage()
    {
        InitializeComponent();
        // DataContext is usually still unset while the constructor runs, so _vm can stay null;
        // every use below goes through ?. and quietly does nothing in that case.
        _vm = DataContext as MainViewModel;
    }

    #region Input / Keyboard

    /// <summary>Pressing Enter in the item-name text box submits the input.</summary>
    private void OnItemNameKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter with Control or Shift held is left to the text box; the key is marked handled only
        // when the submit command actually runs.
        if (e.Key == Key.Enter
            && !e.KeyModifiers.HasFlag(KeyModifiers.Control)
            && !e.KeyModifiers.HasFlag(KeyModifiers.Shift)
            && _vm?.SubmitCommand.CanExecute(null) == true)
        {
            _vm.SubmitCommand.Execute(null);
            e.Handled = true;
        }
    }

    #endregion

    #region Click handlers

    /// <summary>Left-click on a sub-folder card enters that sub-folder.</summary>
    private void OnSubFolderCardPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(sender as Control);
        if (point.Properties.IsLeftButtonPressed)
        {
            if (sender is Control ctrl && ctrl.DataContext is FolderView fv)
                _vm?.ChooseSubCommand.Execute(fv);
        }
        else if (point.Properties.IsRightButtonPressed)
        {
            // Only left and right buttons act; a middle or other button press falls through with
            // no effect.
            OnSubFolderCardRightClicked(sender!, e);
        }
    }

    /// <summary>Right-click on a sub-folder card shows the context menu.</summary>
    private void OnSubFolderCardRightClicked(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control ctrl) return;
        if (ctrl.DataContext is not FolderView fv) return;

        var current = GetCurrentFolderView();
        // The menu is built against both the current folder and the clicked card, and
        // RefreshThisPage is passed so the page reloads after a menu action.
        var menu = ContextMenuFactory.Create(
            ContextMenuScope.ParaSubFolderCard(current, fv),
            RefreshThisPage);
        menu.Open(ctrl);
        e.Handled = true;
    }

    /// <summary>Left-click on a file row opens it.</summary>
    private void OnParaFileRowPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(sender as Control).Properties.IsLeftButtonPressed)
        {
            if (sender is Control ctrl && ctrl.DataContext is FolderView fv)
                _vm?.ChooseFileCommand.Execute(fv);
            // Returning here keeps a left press from also reaching the right-click branch.
            return;
        }

        // Right-click on the row: delegate to the context-menu handler.
        if (e.GetCurrentPoint(sender as Control).Properties.IsRightButtonPressed
            && sender is Control row)
        {
            OnParaFileRowRightClicked(row, e);
        }
    }

    /// <summary>Right-click on a file row shows the context menu.</summary>
    private void OnParaFileRowRightClicked(object sender, PointerEventArgs e)
    {
        if (sender is not Control ctrl) return;
        if (ctrl.DataContext is FolderView fv)
            ShowContextMenuFile(ctrl, fv);
        // The event is marked handled even when the row's DataContext is not a FolderView, so no
        // parent handler sees the right-click.
        e.Handled = true;
    }

    #endregion

    #region Picture Loading

    /// <summary>
    /// Opens a file picker and saves the selected image into the current PARA folder.
    /// </summary>
    private async void OnSetPicture(object? sender, RoutedEventArgs e)
    {
        await SelectAndSavePicture(GetCurrentFolderView().ParaPath, vm: _vm);
    }

    #endregion
}
