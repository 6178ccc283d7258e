/*
 * Defines init-only records for area, goal, project and resource notes, plus a generic record
 * pairing a title, path and archive flag with one note. The new() constraint lets each record
 * start with a default-constructed note, and the attributes shape System.Text.Json handling.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Trail.Engine.Para;

public sealed record ParaAreaNote : IParaNote
{
    public string? Image { get; init; }
    public double? Priority { get; init; }
    public string? Archived { get; init; }
}

public sealed record ParaGoalNote : IDatedParaNote
{
    public string? Image { get; init; }
    public double? Priority { get; init; }
    public string? Archived { get; init; }
    public string? AreaTitle { get; init; }
    /// <summary>
    /// Status is read and written through ParaNoteStatusConverter, and stays default(ParaStatus)
    /// when not set.
    /// </summary>
    [JsonConverter(typeof(ParaNoteStatusConverter))]
    public ParaStatus Status { get; init; } = default;
    public string? Deadline { get; init; }
    public string? Achieved { get; init; }
    public string? Closed { get; init; }
}

public sealed record ParaProjectNote : IDatedParaNote
{
    public string? Image { get; init; }
    public double? Priority { get; init; }
    public string? Archived { get; init; }
    /// <summary>
    /// Starts as an empty list, so a note built without goals has no null list.
    /// </summary>
    public IReadOnlyList<string> GoalTitles { get; init; } = [];
    public string? AreaTitle { get; init; }
    [JsonConverter(typeof(ParaNoteStatusConverter))]
    public ParaStatus Status { get; init; } = default;
    public string? Deadline { get; init; }
    public string? Completed { get; init; }
    public string? Closed { get; init; }
}

public sealed record ParaResourceNote : IParaNote
{
    public string? Image { get; init; }
    public double? Priority { get; init; }
    public string? Archived { get; init; }
    public string? AreaTitle { get; init; }
    public string? Topic { get; init; }
    public string? Source { get; init; }
    public IReadOnlyList<string> Tags { get; init; } = [];
}

public abstract record ParaRecord<TNote>
    where TNote : class, IParaNote, new()
{
    /// <summary>
    /// JsonIgnore keeps Path out of JSON, so after deserialization it stays empty unless assigned
    /// separately.
    /// </summary>
    [JsonIgnore]
    public string Path { get; init; } = "";
    public string Title { get; init; } = "";
    public TNote Note { get; init; } = new();
    /// <summary>
    /// This bool is separate from the note's string Archived, and nothing here keeps the two in
    /// sync.
    /// </summary>
    public bool Archived { get; init; } = false;
}

public sealed record ParaArea : ParaRecord<ParaAreaNote>;

public sealed record ParaGoal : ParaRecord<ParaGoalNote>;

public sealed record ParaProject : ParaRecord<ParaProjectNote>;
