using System.Text.Json.Serialization;

namespace Trail.Engine.Plan;

/// <summary>
/// One bullet of a period file. Context, place, persons and the time say it in
/// structure, the text is the same sentence without the marks, and Kind is
/// task, appointment, activity or person.
/// Complete is "[x]": the entry happened or was done. Uid, Day, Source,
/// Calendar and Alert belong to the plan.json cache, so a query can be
/// rendered from the cache without opening any file.
/// </summary>
public record PeriodEntry
{
    /// <summary>Identity in plan.json.</summary>
    [JsonIgnore]
    public Guid Uid { get; init; }

    /// <summary>The page where it lives, the file stem for a dated period.</summary>
    [JsonIgnore]
    public string? Day { get; init; }

    /// <summary>The note path of the file, "Period/period-2026-06-15.md".</summary>
    [JsonIgnore]
    public string? Source { get; init; }

    /// <summary>The owning calendar, outside the record.</summary>
    [JsonIgnore]
    public Guid? Calendar { get; init; }

    /// <summary>The remaining alert in minutes.</summary>
    [JsonIgnore]
    public int? Alert { get; init; }

    /// <summary>"task", "appointment", "activity" or "person".</summary>
    public required string Kind { get; init; }

    /// <summary>"required", "maybe", "without" or "declined"; empty when no context.</summary>
    public string Attendance { get; init; } = "";

    /// <summary>The local clock of the start, "09:00", or empty on a whole day.</summary>
    public string Start { get; init; } = "";

    /// <summary>The local clock of the end, or empty when there is none.</summary>
    public string End { get; init; } = "";

    /// <summary>The sentence itself, with none of the marks in it.</summary>
    public string Text { get; init; } = "";

    /// <summary>The note standing for the context, what it means: "Arbejde".</summary>
    public LinkedNote? Context { get; init; }

    /// <summary>The note standing for the place, where it happens.</summary>
    public LinkedNote? Place { get; init; }

    /// <summary>One note for each of the persons.</summary>
    public IReadOnlyList<LinkedNote> Persons { get; init; } = [];

    /// <summary>The ;-lines after the bullet: "stand til? · 6.0".</summary>
    public string Notes { get; init; } = "";

    /// <summary>More references the record names: a note inside a task.</summary>
    public IReadOnlyList<LinkedNote> Links { get; init; } = [];

    /// <summary>0-based, From inclusive and To exclusive; From equals To for a note.</summary>
    public LineRange Lines { get; init; } = new(0, 0);

    /// <summary>[x] means the entry happened or was done.</summary>
    public bool Complete { get; init; } = true;
}
