/*
 * Handles pointer and key events from process rows and task panels by passing the clicked item to
 * the page's ProcessesViewModel, and builds commands that open a linked task, note or message. The
 * commands switch the view model to the matching tab before opening the task by id or the file by
 * path. Relative "notes/" and "messages/" paths are joined with _settings.DataPath when _settings
 * is set. A handler does nothing when the page's DataContext is not a ProcessesViewModel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.Windows.Input;
using TrailApp.Models;
using TrailApp.ViewModels;
using Trail.Data.Processes;

namespace TrailApp.Views.Pages;

public partial class ProcessesPage : UserControl
{
    // --- Cross-page entity navigation ---
    private CancelableCommand? _openTaskLink;
    private CancelableCommand? _openNoteLink;
    private CancelableCommand? _openMessageLink;

    /// <summary>
    /// The command is created on first access through ??= and then reused, so every binding gets
    /// the same instance.
    /// </summary>
    private ICommand OpenTaskCommand => _openTaskLink ??= new CancelableCommand(OpenTask);
    private ICommand OpenNoteCommand => _openNoteLink ??= new CancelableCommand(OpenNote);

    private void OpenOptionMenu(object? sender, PointerReleasedEventArgs e)
    {
        if (sender is Control control
            && control.DataContext is ProcessRow row
            && DataContext is ProcessesViewModel processes)
        {
            // The row comes from the DataContext of the control that was released on, not from the
            // pointer position.
            processes.SelectedAction = row;
            processes.IsOptionVisible = true;
        }
    }

    private void LoadTaskOptions(object? s, PointerReleasedEventArgs e)
    {
        if (s is Control c && DataContext is ProcessesViewModel vm)
        {
            // BelongId wins over Id, and Id is used only when BelongId is null. For example, a
            // task with a null BelongId and Id "7" opens "7". When both are null the method
            // returns without selecting anything, though e.Handled is still set.
            string? taskIdStr = (c.DataContext as Trail.Data.Processes.TaskData)?.BelongId
                             ?? (c.DataContext as Trail.Data.Processes.TaskData)?.Id;
            if (taskIdStr == null) return;
            vm.OnSelectedItem(taskIdStr);
            vm.ShowEditorPage("Edit Task");
        }
        e.Handled = true;
    }

    /// <summary>
    /// Only a bare Enter counts, so Shift+Enter or Ctrl+Enter does not trigger UpdateActions.
    /// </summary>
    private bool IsInputKey(KeyEventArgs e) =>
        e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None;

    private void PanelTask_KeyUp(object? s, KeyEventArgs e)
    {
        if (s is Control c && c.DataContext is Trail.Data.Processes.TaskData data && IsInputKey(e)
            && DataContext is ProcessesViewModel vm)
            vm.UpdateActions(data);

        // Handled is set on every key-up, including non-Enter keys, so the event stops here.
        e.Handled = true;
    }

    // =====================================================================
    // Cross-page entity navigation
    // =====================================================================
    private void OpenTask(object? param)
    {
        if (param is not string idStr) return;
        if (DataContext is not ProcessesViewModel vm) return;
        // The tab is switched before the item is selected and the editor opens.
        vm.SelectedNodeTab = ProcessesViewModel.ActionTab;
        vm.OnSelectedItem(idStr);
        vm.ShowEditorPage("Edit Task");
    }

    private void OpenNote(object? param)
    {
        if (param is not string path) return;
        if (DataContext is not ProcessesViewModel vm) return;
        vm.SelectedNodeTab = ProcessesViewModel.FilesTab;

        // The prefix check ignores case, so "Notes/a.md" is joined too. Absolute or other paths,
        // or any path when _settings is null, pass through unchanged.
        if (_settings != null && path.StartsWith("notes/", StringComparison.OrdinalIgnoreCase))
            path = Path.Combine(_settings.DataPath, path);

        vm.OpenFileByPath(path);
    }

    private ICommand OpenMessageCommand => _openMessageLink ??= new CancelableCommand(OpenMessageFile);

    private void OpenMessageFile(object? param)
    {
        if (param is not string path) return;
        if (DataContext is not ProcessesViewModel vm) return;

        vm.SelectedNodeTab = ProcessesViewModel.MessagesTab;
        if (_settings != null && path.StartsWith("messages/", StringComparison.OrdinalIgnoreCase))
            path = Path.Combine(_settings.DataPath, path);

        vm.OpenMessageByPath(path);
    }
}
