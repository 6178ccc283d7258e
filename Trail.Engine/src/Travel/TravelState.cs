/*
 * Immutable record describing a state, shaped like the country record but linking upward through
 * Country and CountryTitle instead of listing states.
 */
using System.Diagnostics.CodeAnalysis;
using Trail.Engine.Seed;

namespace Trail.Engine.Travel;

public record TravelState
{
    public string Path { get; init; } = "";
    public required string Title { get; init; }
    public string? CountryTitle { get; init; }
    public string? CapitalTitle { get; init; }
    public string? Description { get; init; }
    public string? Image { get; init; }
    public IReadOnlyList<TripPicture> Gallery { get; init; } = [];
    public IReadOnlyList<string> Highlights { get; init; } = [];
    /// <summary>
    /// Country and Capital are optional note links and stay null when the state is created without
    /// them.
    /// </summary>
    public NoteRef? Country { get; init; }
    public NoteRef? Capital { get; init; }
    public IReadOnlyList<NoteRef> Cities { get; init; } = [];
}
