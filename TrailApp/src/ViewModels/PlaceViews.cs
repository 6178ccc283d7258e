using Trail.Engine;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>A card in the place list — the shape the template already expects.</summary>
public sealed record PlaceCard(string Path, PlaceType Type, string Title, string TypeLabel,
                               string Meta, string Stars, bool Visited,
                               PictureView? Picture = null)
{
    /// <summary>Whether this one has a photo — drives the thumbnail versus the type badge.</summary>
    public bool HasPicture => Picture?.IsHere == true;
}

/// <summary>A trip that stopped here, for the related-trips list.</summary>
public sealed record RelatedTripView(string Path, string Title, string When, IReadOnlyList<string> Stops);

/// <summary>A visit to the place, already dressed for the finished-trip list.</summary>
public sealed record PlaceVisitView(string Day, string When, string Text, string? Where,
                                    string? Color, bool IsDeclined)
{
    /// <summary>Whether there is a place to add.</summary>
    public bool HasWhere => !string.IsNullOrEmpty(Where);

    /// <summary>Whether a colour is set — the colour hides while it stays <c>null</c>.</summary>
    public bool HasColor => Color is not null;
}

/// <summary>An attribute line on the place page — or the facts a filter matched on.</summary>
public sealed record PlaceFact(string Label, string Value);

/// <summary>A place's picture: where it sits and what it's called.</summary>
/// <remarks>
///     The file is resolved here, so the view binds to a path and a string
///     and the XAML itself carries no conversion.
/// </remarks>
public sealed record PictureView(string? Path, string? Caption = null)
{
    /// <summary>The image's file, or <c>null</c> when none is set.</summary>
    public string? File
    {
        // Resolved on every read, so a changed attachment root or a moved file shows up without
        // rebuilding the record; bindings that read it often repeat the lookup.
        get
        {
            // An empty path counts the same as a null one: both give no file, so IsHere stays
            // false and the card falls back to its type badge.
            var relative = Path;
            // The stored path stays relative; only this getter turns it into a stored file,
            // keeping records free of absolute paths.
            return string.IsNullOrEmpty(relative) ? null : AppServices.AttachmentFile(relative);
        }
    }

    /// <summary>Whether there is an image here to show.</summary>
    public bool IsHere => File is not null;

    /// <summary>Whether a caption is set — it's otherwise absent, not blank.</summary>
    public bool HasCaption => !string.IsNullOrWhiteSpace(Caption);
}
