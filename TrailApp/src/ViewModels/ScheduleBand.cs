using System.Collections.Generic;

namespace TrailApp.ViewModels;

/// <summary>One block of the day schedule, with the lunch break held apart.</summary>
public record ScheduleBand(string? Label, IReadOnlyList<EntryItem> Entries)
{
    public bool HasLabel => Label != null;
    /// <summary>
    /// Set through init rather than the constructor, so a lunch band must be flagged explicitly.
    /// </summary>
    public bool IsLunch { get; init; }
}
