namespace Trail.Engine.Calendar;

/// <summary>A group of entries that a cleanup would delete, with the
/// reason and the key (calendar id or source name) they share.</summary>
public sealed record CleanupGroup(CleanupReason Reason, string Key, IReadOnlyList<Guid> Entries);

/// <summary>
/// Plans which calendar entries are deleted in bulk. Which entries a
/// deleted calendar leaves behind is decided, and reviewable, before
/// any of them is deleted.
/// <para>
/// Entries may carry the calendar as a link or only as the name
/// before the last '/' of their source. Entries linked to a calendar
/// that still exists stay. What is planned for deletion are the
/// entries linked to a calendar that no longer exists, and the
/// entries that carry no link, grouped by the name in their source.
/// </para>
/// </summary>
public static class CalendarCleanup
{
    /// <summary>Like <see cref="CleanupEntry"/>: the name an entry's
    /// source carries ‚Äî the part before the last '/' ‚Äî or none when
    /// there is no name to carry.</summary>
    public static string? SourceName(string source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return null;
        }

        int slash = source.LastIndexOf('/');
        // Only the last '/' splits, so "Team/Work/abc" gives "Team/Work"; a source with no '/' is
        // a name as a whole.
        string name = (slash < 0 ? source : source[..slash]).Trim();

        // A source that is only a slash or spaces before it, such as " /x", carries no name.
        return name.Length == 0 ? null : name;
    }

    /// <summary>Every entry that does not survive is in a group:
    /// first one group per calendar that is no longer anywhere, then
    /// one group per source name of the entries without a calendar
    /// link.</summary>
    public static IReadOnlyList<CleanupGroup> Plan(IEnumerable<CleanupEntry> entries, IEnumerable<Guid> calendars)
    {
        // Entries linked to a calendar that still exists are kept.
        // Entries linked to a missing calendar are grouped by that
        // calendar; entries without a link by their source name.
        HashSet<Guid> known = calendars.ToHashSet();
        Dictionary<Guid, List<Guid>> linked = new();
        Dictionary<string, List<Guid>> named = new(StringComparer.Ordinal);

        foreach (CleanupEntry entry in entries)
        {
            if (entry.Calendar is Guid reference)
            {
                if (!known.Contains(reference))
                {
                    // The dictionary holds each missing calendar once, so entries linked to the
                    // same missing calendar share one group.
                    if (!linked.TryGetValue(reference, out List<Guid>? uids))
                    {
                        linked[reference] = uids = new List<Guid>();
                    }

                    uids.Add(entry.Uid);
                }
                // A linked entry never falls through to the source-name grouping, even when its
                // calendar is missing.
                continue;
            }

            // The name before the source's last '/' groups the
            // entries that carry no calendar link; names are
            // compared exactly.
            string? source = SourceName(entry.Source);

            // Entries with no link and no usable name are in no group and so are never planned for
            // deletion.
            if (source is not null)
            {
                if (!named.TryGetValue(source, out List<Guid>? uids))
                {
                    named[source] = uids = new List<Guid>();
                }

                uids.Add(entry.Uid);
            }
        }

        // The order is fixed rather than the order of the entries:
        // the missing calendar with the most entries first, then the
        // imported groups by name, so the review reads the same
        // whatever order the entries come in.
        List<CleanupGroup> plan = new();

        // Groups with the same count keep the dictionary's order, which follows the first entry
        // seen for each calendar.
        plan.AddRange(linked
            .OrderByDescending(m => m.Value.Count)
            .Select(m => new CleanupGroup(CleanupReason.MissingCalendar, m.Key.ToString(), m.Value)));

        // Names are grouped exactly but sorted ignoring case, so "Work" and "work" stay separate
        // groups placed side by side.
        plan.AddRange(named
            .OrderBy(i => i.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(i => new CleanupGroup(CleanupReason.ImportedWithoutCalendar, i.Key, i.Value)));

        return plan.AsReadOnly();
    }
}
