/*
 * Wraps the current window's Avalonia storage provider and launcher behind IFolderPicker. Each
 * call asks the window function anew and gives up quietly, with null, an empty list or false, when
 * there is no window or it cannot do what is asked. The pickers return local file-system paths
 * only, and SaveFileAsync writes the given bytes itself.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;

namespace TrailApp.Services;

/// <summary>
/// Picking, saving and opening files through the window's own storage provider and launcher: what the
/// App hands to <see cref="AppServices.Picker"/> once there is a window to ask.
/// </summary>
public sealed class StoragePicker(Func<TopLevel?> window) : IFolderPicker
{
    public async Task<string?> PickFolderAsync(string title)
    {
        // Only the first picked folder counts; one without a local path gives null.
        if (window()?.StorageProvider is not { CanPickFolder: true } storage) return null;
        var picked = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title });
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }

    public async Task<IReadOnlyList<string>> PickFilesAsync(string title, string pattern = "*") =>
        await PickAsync(title, pattern, many: true);

    public async Task<string?> PickFileAsync(string title, string pattern) =>
        (await PickAsync(title, pattern, many: false)).FirstOrDefault();

    private async Task<IReadOnlyList<string>> PickAsync(string title, string pattern, bool many)
    {
        if (window()?.StorageProvider is not { CanOpen: true } storage) return [];
        // Types returns null for no pattern, so the dialog then offers every file unfiltered.
        var picked = await storage.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = many,
            FileTypeFilter = Types(pattern),
        });
        // Picked files without a local path are dropped, so the list may be shorter than the
        // selection.
        return [.. picked.Select(f => f.TryGetLocalPath()).OfType<string>()];
    }

    /// <summary>"*" or nothing offers every file, "image" the pictures, and "*.ext" files of that kind.</summary>
    private static IReadOnlyList<FilePickerFileType>? Types(string pattern) => pattern.Trim() switch
    {
        "" or "*" or "*.*" => null,
        "image" => [FilePickerFileTypes.ImageAll],
        var kind => [new FilePickerFileType(kind.TrimStart('*', '.').ToUpperInvariant()) { Patterns = [kind] }, FilePickerFileTypes.All],
    };

    public async Task<string?> SaveFileAsync(string title, string suggestedName, byte[] content, SaveKind kind)
    {
        if (window()?.StorageProvider is not { CanSave: true } storage) return null;
        // Unknown kinds save as xlsx, and the one file type offered carries that extension as its
        // pattern.
        var extension = kind switch
        {
            SaveKind.Pdf => "pdf",
            SaveKind.Json => "json",
            SaveKind.Csv => "csv",
            _ => "xlsx",
        };
        var file = await storage.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = extension,
            FileTypeChoices = [new FilePickerFileType(extension.ToUpperInvariant()) { Patterns = ["*." + extension] }],
        });
        // Cancelling the dialog gives null and writes nothing.
        if (file is null) return null;
        // The stream is disposed before the path is returned, so the content is written out by
        // then.
        await using (var stream = await file.OpenWriteAsync())
        {
            await stream.WriteAsync(content);
        }
        // When the file has no local path, its name is returned instead.
        return file.TryGetLocalPath() ?? file.Name;
    }

    /// <summary>
    /// The path must exist before the launcher is asked; a missing file, window or launcher gives
    /// false.
    /// </summary>
    public async Task<bool> OpenFileAsync(string path) =>
        File.Exists(path) && window()?.Launcher is { } launcher && await launcher.LaunchFileInfoAsync(new FileInfo(path));

    public async Task<bool> OpenFolderAsync(string path) =>
        Directory.Exists(path) && window()?.Launcher is { } launcher && await launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(path));

    public async Task<bool> OpenUriAsync(Uri uri) =>
        window()?.Launcher is { } launcher && await launcher.LaunchUriAsync(uri);
}
