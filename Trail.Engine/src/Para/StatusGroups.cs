using Trail.Engine.Text;

namespace Trail.Engine.Para;

/// <summary>
/// The items that share one status.
/// </summary>
/// <typeparam name="T">What is being gathered.</typeparam>
/// <param name="Status">The status every one of them has.</param>
/// <param name="Items">Them.</param>
public sealed record StatusGroup<T>(ParaStatus Status, IReadOnlyList<T> Items);

/// <summary>
/// Grouping things by their status, in the order they are worked on: what is going
/// on now, then what is next, then what is waiting for something, and only then
/// Done, Closed and Removed.
/// </summary>
public static class StatusGroups
{
    /// <summary>Ongoing, Planned, Backlog, Blocked, Done, Review, Closed, Removed.</summary>
    public static IReadOnlyList<ParaStatus> StatusOrder { get; } =
    [
        ParaStatus.Ongoing, ParaStatus.Planned, ParaStatus.Backlog, ParaStatus.Blocked,
        ParaStatus.Done, ParaStatus.Review, ParaStatus.Closed, ParaStatus.Removed
    ];

    /// <summary>Only what is under way and what is next is open by default.</summary>
    public static bool OpensByDefault(ParaStatus status) =>
        status is ParaStatus.Ongoing or ParaStatus.Planned;

    /// <summary>
    /// Splits the items into one group per status the items have, in the order
    /// given by <see cref="StatusOrder"/>, and those in the order they were given
    /// within each group.
    /// </summary>
    public static IReadOnlyList<StatusGroup<T>> GroupByStatus<T>(IEnumerable<T> items, Func<T, ParaStatus> statusOf)
    {
        // Each list keeps items in the order they were given, which becomes their order within the
        // group.
        Dictionary<ParaStatus, List<T>> groups = [];
        foreach (T item in items)
        {
            ParaStatus status = statusOf(item);
            if (groups.TryGetValue(status, out List<T>? group))
            {
                group.Add(item);
            }
            else
            {
                groups[status] = [item];
            }
        }
        List<StatusGroup<T>> result = [];
        // Only statuses listed in StatusOrder are looked up, so an item whose status is not in
        // that list appears in no group; statuses with no items give no empty group.
        result.AddRange(StatusOrder.Where(groups.ContainsKey).Select(status => new StatusGroup<T>(status, groups[status])));
        return result.AsReadOnly();
    }
}
