/*
 * Immutable record describing a country, with a required Title that must be set at creation and
 * optional text fields that stay null when unknown.
 */
using System.Diagnostics.CodeAnalysis;
using Trail.Engine.Seed;

namespace Trail.Engine.Travel;

public record TravelCountry
{
    public string Path { get; init; } = "";
    public required string Title { get; init; }
    public string? CapitalTitle { get; init; }
    public string? Description { get; init; }
    public string? Image { get; init; }
    /// <summary>
    /// Collection properties default to empty lists, so an unset list can be enumerated without a
    /// null check.
    /// </summary>
    public IReadOnlyList<TripPicture> Gallery { get; init; } = [];
    public IReadOnlyList<string> Highlights { get; init; } = [];
    public NoteRef? Capital { get; init; }
    public IReadOnlyList<NoteRef> States { get; init; } = [];
    public IReadOnlyList<NoteRef> Cities { get; init; } = [];
}
