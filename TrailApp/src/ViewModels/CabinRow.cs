using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace TrailApp.ViewModels;

/// <summary>One cabin photo: its name, its words and the image itself.</summary>
/// <remarks>
///     Choosing a file imports it into the folder that <see cref="Folder"/> names.
/// </remarks>
public partial class CabinRow : ObservableObject
{
    /// <summary>Where this row's picture lives.</summary>
    public Func<string> Folder { get; init; } = static () => "_resources/vehicle";

    /// <summary>The row's title.</summary>
    [ObservableProperty] public partial string Name { get; set; } = "";

    /// <summary>The row's free-form words.</summary>
    [ObservableProperty] public partial string Description { get; set; } = "";

    /// <summary>The image's file, or <c>null</c> when none is set.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Picture), nameof(HasImage))]
    public partial string? Image { get; set; }

    /// <summary>The image as the shared picture, for the row's preview.</summary>
    public PictureView? Picture => Image is { Length: > 0 } path ? new PictureView(path, null) : null;

    /// <summary>Whether there is an image to show.</summary>
    public bool HasImage => Image is { Length: > 0 };

    /// <summary>
    /// The generated command is ChooseImageCommand; the view binds to that name, so renaming this
    /// method changes the binding.
    /// </summary>
    [RelayCommand]
    private async Task ChooseImage()
    {
        // Only read and access failures are caught here; any other exception still surfaces to the
        // command.
        try
        {
            // Folder is read at each choice, so a row built with a different folder imports there.
            // A cancelled pick yields null and leaves Image unchanged.
            if (await PictureFolders.ChooseAsync(Folder(), null) is { } picked)
                Image = picked;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Wasn't readable — keep the old image
        }
    }

    /// <summary>
    /// Clearing Image also raises Picture and HasImage, so the preview hides at once.
    /// </summary>
    [RelayCommand]
    private void RemoveImage() => Image = null;
}
