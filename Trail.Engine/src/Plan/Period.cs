using System.Text.Json;
using System.Text.Json.Serialization;
using Trail.Engine.Seed;

namespace Trail.Engine.Plan;

/// <summary>
/// One period file, named by its own range: period-2026-06.md for June,
/// period-2026-06-15.md or period-2026-06-15--2026-06-21.md for shorter ones.
/// The entries listed there are the period's schedule; thoughts are note:
/// records in the same file, standing alone.
/// </summary>
public record Period
{
    /// <summary>Note path of the file, "Period/period-2026-06.md".</summary>
    public string Path { get; init; } = "";

    /// <summary>"Jun Må" or "15 Ma--21 Må", the folder's word for the period.</summary>
    public required string Title { get; init; }

    /// <summary>"month", "week", "day" or "period", read from the path.</summary>
    public required string Level { get; init; }

    /// <summary>The first day the period covers.</summary>
    [JsonPropertyName("from")]
    public required string FirstDay { get; init; }

    /// <summary>The last day the period covers; the same day when it is one day long.</summary>
    [JsonPropertyName("to")]
    public required string LastDay { get; init; }

    /// <summary>The entries with a time or a place: what happens, what is expected.</summary>
    public IReadOnlyList<PeriodEntry> Schedule { get; init; } = [];

    /// <summary>The notes the file holds, reflections in their own words.</summary>
    public IReadOnlyList<PeriodEntry> Thoughts { get; init; } = [];

    /// <summary>Every period in the vault; the place is nodatrail/period.</summary>
    public static IReadOnlyList<Period> From(SeedFolder folder) => folder
        .Family("nodatrail", "period")
        .Select(entry => (JsonSerializer.Deserialize<Period>(entry.Record, SeedFolder.Json)
            ?? throw new SeedException($"{entry.Path}: period record is empty.")) with
        { Path = entry.Path })
        .ToList();
}
