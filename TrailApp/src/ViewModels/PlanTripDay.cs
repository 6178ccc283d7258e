using System.Collections.Generic;

namespace TrailApp.ViewModels;

/// <summary>
/// One line of a trip day — a stop, a flight, a hotel, an in-between time: its
/// time, its text and its detail.
/// </summary>
public record PlanTripLine(string? Time, string Text, string? Detail)
{
    /// <summary>The timed marker, or a bullet for an untimed line.</summary>
    public string Marker => Time ?? "•";

    /// <summary>
    /// An empty detail counts as none here, unlike HasCaption, which only checks for null.
    /// </summary>
    public bool HasDetail => !string.IsNullOrEmpty(Detail);
}

/// <summary>
/// One day of a trip — its folder, its title, its caption, its colour, and its
/// lines.
/// </summary>
public record PlanTripDay(string Path, string Title, string? Caption, string? Color,
    IReadOnlyList<PlanTripLine> Lines)
{
    /// <summary>Whether there is a caption to show.</summary>
    public bool HasCaption => Caption != null;

    /// <summary>
    /// Lines must not be null, or this throws; an empty list just hides the lines.
    /// </summary>
    public bool HasLines => Lines.Count > 0;
}
