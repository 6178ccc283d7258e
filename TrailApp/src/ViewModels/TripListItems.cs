namespace TrailApp.ViewModels;

/// <summary>A trip as a card in the trips list.</summary>
public sealed record TripCard(string Path, string Title, string Subtitle, string Dates, string Status, string Meta, bool Archived, PictureView? Picture = null)
{
    /// <summary>
    /// False both when there is no picture and when it is not here.
    /// </summary>
    public bool HasPicture => Picture?.IsHere ?? false;
}

/// <summary>One entry in the status filter: the status the list filters on,
/// and its label.</summary>
public sealed record TripStatusFilter(string Status, string Label)
{
    /// <summary>
    /// The picker shows this text for each entry.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>One type in the kind filter — null is any type.</summary>
public sealed record PlaceTypeFilter(PlaceType? Type, string Label)
{
    /// <summary>
    /// The picker shows this text; the null-type entry stands for any type.
    /// </summary>
    public override string ToString() => Label;
}
