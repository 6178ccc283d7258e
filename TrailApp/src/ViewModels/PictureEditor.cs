using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>Where a picture lands in the workspace. Notes and people cover, the two things picked
/// out in their details; forms gallery, where a report type may carry any number.</summary>
public static class PictureFolders
{
    /// <summary>Only images. A picker lists every file it is given, and a stray log file there is
    /// a picture waiting to go wrong.</summary>
    public const string PicturePattern = "image";

    public static string For(string? notePath, string family)
    {
        // Paths under app/ are ignored, falling back to the family folder.
        if (notePath is { Length: > 0 } path && !path.StartsWith("app/", StringComparison.Ordinal))
        {
            // Backslashes count as separators only for finding the cut; the returned prefix keeps
            // them as typed.
            var slash = path.Replace('\\', '/').LastIndexOf('/');
            // A path like "notes/a.md" gives "notes/_resources"; a bare "a.md" or "/a.md" gives
            // "_resources".
            return slash > 0 ? path[..slash] + "/_resources" : "_resources";
        }
        // With no note path, family "forms" gives "_resources/forms".
        return "_resources/" + family;
    }

    /// <summary>Picks one and files it into the folder. Null when the person backs out or there
    /// is no picker.</summary>
    public static async Task<string?> ChooseAsync(string folder, Workspace? space = null)
    {
        if (AppServices.Picker is not { } picker) { return null; }
        var chosen = await picker.PickFileAsync(Loc.T("pictures.pick"), PicturePattern);
        // Files go to the shared private workspace unless another one is passed in.
        return chosen is null ? null : (space ?? AppServices.Private).AddAttachment(chosen, folder);
    }
}

/// <summary>One gallery picture as it is being built: where it lives and its caption.</summary>
public partial class GalleryRow(string path, string? caption) : ObservableObject
{
    public string Path { get; } = path;
    public PictureView Picture { get; } = new(path);
    [ObservableProperty] private string caption = caption ?? "";
}

/// <summary>The edit-mode state behind the picture controls of a note, a person or a report type:
/// the cover and the pictures beside it. Shared rather than repeated.</summary>
public partial class PictureEditor : ObservableObject
{
    /// <summary>Where new pictures go. A form's folder is its own — gallery pictures live with the
    /// type rather than with how it was first written down — so it is given rather than figured.</summary>
    private Func<string> _folder = () => "_resources";
    /// <summary>The workspace a picture is taken into: the local copy of the screen being edited,
    /// or the whole place for a note found through other people.</summary>
    public Func<Workspace> Space { get; set; } = () => AppServices.Private;
    public ObservableCollection<GalleryRow> Gallery { get; } = [];

    /// <summary>The cover, bound to its label.</summary>
    [NotifyPropertyChangedFor(nameof(Hero), nameof(HasHero))]
    [ObservableProperty] private string? heroPath;
    /// <summary>Whether the form has a gallery at all, so only a genuine answer round-trips.</summary>
    [ObservableProperty] private bool hasGallery;
    [ObservableProperty] private string message = "";

    /// <summary>The cover, for <see cref="PictureView"/>. Built on demand so its file handle is
    /// released when the screen changes.</summary>
    public PictureView? Hero => HeroPath is { Length: > 0 } path ? new(path) : null;
    /// <summary>Whether there is a cover, for the label's visibility.</summary>
    public bool HasHero => HeroPath is { Length: > 0 };

    /// <param name="gallery">The existing gallery, or null for a form that has never had one.</param>
    /// <param name="folder">Resolved per pick rather than once at Show: a brand-new
    /// note's picture folder follows the body path that is only typed when the person saves.</param>
    public void Show(string? hero, IEnumerable<(string Path, string? Caption)>? gallery, Func<string> folder)
    {
        _folder = folder;
        // Whitespace-only becomes null so the cover label hides and HeroJson writes null, not
        // blanks.
        HeroPath = string.IsNullOrWhiteSpace(hero) ? null : hero.Trim();
        // Null and empty differ here: an empty list still marks the form as having a gallery.
        HasGallery = gallery is not null;
        Gallery.Clear();
        foreach (var (path, caption) in gallery ?? [])
        {
            Gallery.Add(new(path, caption));
        }
        Message = "";
    }

    [RelayCommand]
    private async Task ChooseHero()
    {
        // A cancelled pick leaves the current cover in place rather than clearing it.
        if (await Take() is { } taken) { HeroPath = taken; }
    }

    [RelayCommand] private void RemoveHero() => HeroPath = null;

    [RelayCommand]
    private async Task AddToGallery()
    {
        if (await Take() is { } taken) { Gallery.Add(new(taken, null)); }
    }

    [RelayCommand]
    private void RemoveFromGallery(GalleryRow? row)
    {
        if (row is not null) { Gallery.Remove(row); }
    }

    private async Task<string?> Take()
    {
        Message = "";
        // Both the folder and the workspace are read at pick time, so late changes to them take
        // effect.
        try { return await PictureFolders.ChooseAsync(_folder(), Space()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Message = Loc.T("pictures.addFailed", e.Message);
            return null;
        }
    }

    public JsonElement HeroJson() => JsonSerializer.SerializeToElement(HeroPath);
    public JsonElement GalleryJson() =>
        JsonSerializer.SerializeToElement(Gallery.Select(g =>
            new { Image = g.Path, Caption = string.IsNullOrWhiteSpace(g.Caption) ? null : g.Caption.Trim() }).ToList());
}
