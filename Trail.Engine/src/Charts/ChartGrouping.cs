namespace Trail.Engine.Charts;

/// <summary>
/// One stacked series of a chart column — a status, a release, a defect.
/// </summary>
/// <param name="Series">The series label; <c>null</c> collects the items it cannot name.</param>
/// <param name="Items">The items in document order.</param>
public sealed record ChartSegment<T>(string? Series, IReadOnlyList<T> Items)
{
    /// <summary>
    /// Count and Total are taken from the item lists, so they always agree with the items held.
    /// </summary>
    public int Count => Items.Count;
}

/// <summary>
/// One column of a chart — a calendar day, a week, a month, a project.
/// </summary>
public sealed record ChartColumn<T>(string Key, IReadOnlyList<ChartSegment<T>> Segments, IReadOnlyList<T> Items)
{
    public int Total => Items.Count;
}
