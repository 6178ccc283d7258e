namespace Trail.Engine.Travel;

/// <summary>One event as it ought to be on the device, keyed by its stable sync key.</summary>
/// <param name="Key">The dedup/sync key — the segment's identity, unique per day.</param>
/// <param name="Title">The event title (e.g. "✈ X → Y").</param>
/// <param name="Start">ISO date ("2026-06-09") for all-day, local ISO datetime ("2026-06-09T08:15") for a timed event.</param>
/// <param name="End">ISO date (exclusive) or local ISO datetime, matching <paramref name="Start"/>.</param>
/// <param name="AllDay">Whole-day event (stays, each leg-day).</param>
/// <param name="Location">The start endpoint's place, when known.</param>
/// <param name="Notes">The booking reference.</param>
/// <param name="Alert">Minutes before the event to fire a reminder; null = none.</param>
public sealed record PublishedEvent(string Key, string Title, string Start, string End,
    bool AllDay, string? Location, string? Notes, int? Alert = null);

/// <summary>A published event as it exists on the device, for the sync diff.</summary>
public sealed record EventOnDevice(string Id, PublishedEvent Event);

/// <summary>The add/change/remove plan, computed by diff and rendered in `--dry-run`.</summary>
public sealed record PublishPlan(
    IReadOnlyList<PublishedEvent> Add,
    IReadOnlyList<EventOnDevice> Change,
    IReadOnlyList<string> Remove)
{
    /// <summary>
    /// The plan is empty only when all three lists are empty, so a dry run with nothing to add,
    /// change or remove can report that there is nothing to do.
    /// </summary>
    public bool IsEmpty => Add.Count == 0 && Change.Count == 0 && Remove.Count == 0;
}
