using System.Collections.Generic;

namespace Trail.Engine.Travel;

/// <summary>
/// One row of the trip-log gallery listing: a Mu.Travel.Gallery joined to its Trip and Country
/// titles, its visit facts, and its PhotoSpotDetail block.
/// </summary>
public sealed record GalleryRow(
    string Path,
    string Title,
    GalleryType Type,
    decimal? Rating,
    Trip? Trip,
    PhotoSpotDetail? PhotoSpot,
    string? CountryTitle,
    bool? Visited,
    string? LastVisit,
    IReadOnlyList<string> Tags);
