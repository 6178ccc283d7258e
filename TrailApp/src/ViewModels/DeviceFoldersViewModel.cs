/*
 * Reads the device folders off the calling thread and rebuilds the observable list, marking each
 * folder as granted or not through the platform folder service. A row can be renewed through that
 * service; a successful outcome sets a message and reloads the list.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

public partial class DeviceFoldersViewModel : ObservableObject
{
    private readonly Func<IPlatformFolders?> _platform;

    public DeviceFoldersViewModel(Func<IPlatformFolders?>? platform = null)
    {
        // The lambda reads Platform.Folders on each call, so every load or renewal sees the
        // current service.
        _platform = platform ?? (() => Platform.Folders);
    }

    public ObservableCollection<DeviceFolderRow> Folders { get; } = new();

    [ObservableProperty] private string message = "";

    [ObservableProperty] private bool isEmpty;

    public async Task LoadAsync()
    {
        IReadOnlyList<DeviceFolder> folders;
        try
        {
            // Only IO, access and SQLite failures are logged and become an empty list; any other
            // exception propagates.
            folders = await Task.Run(DeviceFolders.AllAsync);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            Problems.Log(ex);
            folders = Array.Empty<DeviceFolder>();
        }

        Folders.Clear();

        var platform = _platform();
        // Without a platform service, every folder counts as granted.
        foreach (var folder in folders)
            Folders.Add(new DeviceFolderRow(folder, platform?.IsGranted(folder.Path) ?? true));

        IsEmpty = Folders.Count == 0;
    }

    [RelayCommand]
    private async Task RenewAsync(DeviceFolderRow? row)
    {
        var platform = _platform();
        if (platform is null) return;

        // Clears any earlier message before the renewal starts.
        Message = "";

        var renewal = await platform.RenewAsync(row.Path, Loc.T("folders.picker", row.Label));
        switch (renewal)
        {
            case FolderRenewal.Renewed:
                Message = Loc.T("folders.renewed", row.Path);
                break;
            case FolderRenewal.OtherFolder:
                Message = Loc.T("folders.other", row.Path);
                break;
            // Any other outcome leaves the message empty and skips the reload.
            default:
                return;
        }

        await LoadAsync();
    }
}
