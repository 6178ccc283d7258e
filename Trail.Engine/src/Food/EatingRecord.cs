namespace Trail.Engine.Food;

/// <summary>
/// The eating record: the list of outings, with their count and the most recent date.
/// </summary>
public sealed record EatingRecord(IReadOnlyList<Outing> Outings)
{
    public int Count => Outings.Count;

    /// <summary>
    /// Dates compare as strings (ordinal), so this picks the latest only for sortable formats;
    /// empty gives null.
    /// </summary>
    public string? LastEaten => Outings.Count > 0 ? Outings.Max(o => o.Date) : null;
}
