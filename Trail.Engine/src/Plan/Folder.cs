using Trail.Engine.Seed;

namespace Trail.Engine.Plan;

/// <summary>One parsed <c>nodatrail/task</c> record, with the line it was read from.</summary>
public record TaskLine
{
    /// <summary>
    /// Uid, Day, Time and Alert are never read from or written to a record; they keep their
    /// defaults after deserialization unless set in code.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public Guid Uid { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string? Day { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string? Time { get; init; }

    [System.Text.Json.Serialization.JsonIgnore]
    public int? Alert { get; init; }

    /// <summary>
    /// Path and Line are always overwritten by From with the stored entry's location, so any values
    /// inside the record are discarded.
    /// </summary>
    public string Path { get; init; } = "";
    public int Line { get; init; }
    /// <summary>The task as its user wrote it — <c>1. [ ] optimieren – [spanner::Projekt::_enthalten::comp-date-fixed::::2026-03-01]</c> — so it can be written back unchanged.</summary>
    public string Raw { get; init; } = "";

    public string? Status { get; init; } = "todo";
    public string StatusChar { get; init; } = " ";
    public string Text { get; init; } = "";
    public string? Priority { get; init; }

    public string? Created { get; init; }
    public string? Start { get; init; }
    public string? Scheduled { get; init; }
    public string? Due { get; init; }
    public string? Done { get; init; }
    public string? Cancelled { get; init; }
    public string? Recurrence { get; init; }
    /// <summary>Every tag on the line: component families (<c>spanner::Projekt::_enthalten</c>), <c>#Tag</c> free tags, <c>!notion.search</c> custom ones.</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];
    public IReadOnlyList<LinkedNote> Links { get; init; } = [];

    /// <summary>
    /// Only these two statuses count as open; any other string, including null, is treated as
    /// closed.
    /// </summary>
    public bool IsOpen => Status is "todo" or "inProgress";

    /// <summary>Every task record across the vault.</summary>
    public static IReadOnlyList<TaskLine> From(SeedFolder folder) =>
        folder.Lines("nodatrail", "task")
            .Select(entry => (System.Text.Json.JsonSerializer.Deserialize<TaskLine>(entry.Record, SeedFolder.Json)
                                  ?? throw new SeedException($"{entry.Path}:{entry.Line}: task record is empty.")) with
            {
                Path = entry.Path, Line = entry.Line
            })
            .ToList();
}

/// <summary>A calendar event's span, from its first day to its last.</summary>
public sealed record SpanRun(string Text, string First, string Last, bool IsDeclined, string? Group = null)
{
    /// <summary>
    /// Each positional parameter is redeclared as an init property so the record's properties carry
    /// these defaults and can be replaced with a "with" copy.
    /// </summary>
    public string Text { get; init; } = Text;
    public string First { get; init; } = First;
    public string Last { get; init; } = Last;
    public bool IsDeclined { get; init; } = IsDeclined;
    public string? Group { get; init; } = Group;
}

/// <summary>One row's part of a calendar event's span.</summary>
public sealed record SpanBar(string Text, string Day, int Column, int Length, int Lane, bool FromBefore, bool GoesOn, bool IsDeclined, string? Group = null)
{
    public string Text { get; init; } = Text;
    public string Day { get; init; } = Day;
    /// <summary>
    /// Column is the bar's starting column in its row, and Length counts columns from there.
    /// </summary>
    public int Column { get; init; } = Column;
    /// <summary>How many of the week's columns it covers.</summary>
    public int Length { get; init; } = Length;
    public int Lane { get; init; } = Lane;
    public bool FromBefore { get; init; } = FromBefore;
    public bool GoesOn { get; init; } = GoesOn;
    public bool IsDeclined { get; init; } = IsDeclined;
    public string? Group { get; init; } = Group;
}
