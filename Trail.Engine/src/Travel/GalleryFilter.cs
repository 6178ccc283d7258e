namespace Trail.Engine.Travel;

/// <summary>Gallery list filter (type / archived / country / visited / min rating / tag /
/// status / review status / person).</summary>
public sealed record GalleryFilter {
    /// <summary>
    /// A null value in any nullable member leaves that criterion unset.
    /// </summary>
    public GalleryType? Type { get; init; }
    public bool? Archived { get; init; }
    public string? CountryTitle { get; init; }
    public bool? Visited { get; init; }
    /// <summary>
    /// Not nullable, so it defaults to zero instead of being unset.
    /// </summary>
    public decimal MinRating { get; init; }
    public string? Tag { get; init; }
    public string? Status { get; init; }
    public string? ReviewStatus { get; init; }
    public string? Person { get; init; }
}
