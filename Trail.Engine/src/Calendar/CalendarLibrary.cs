namespace Trail.Engine.Calendar;

/// <summary>
/// One of the calendar account's occurrences, as the import sees it.
/// <para>
/// Day and times are kept as text, and <see cref="Key"/> combines the
/// day, start and text the occurrence is matched by.
/// </para>
/// </summary>
public record CalendarOccurrence(string Uid, string Day, string Start, string End, string Text, string Attendance,
    bool AllDay, string? Location)
{
    /// <summary>
    /// Two occurrences on the same day and start with the same text share a key, whatever their
    /// Uid, end or location.
    /// </summary>
    public string Key => CalendarImport.Key(Day, Start, Text);
}

/// <summary>
/// An entry the worklog already holds that the calendar account's
/// events are imported against.
/// </summary>
public record ExistingEntry(
    Guid Uid,
    string Day,
    string Start,
    string Text,
    string Attendance,
    string? End = null,
    string? Place = null,
    bool PlaceLinked = false);

/// <summary>
/// What a sync would do for one event.
/// <para>
/// Existing is the Uid of the matched entry, if any. Before carries
/// what the worklog showed for the entry, and UpdatesPlace is whether
/// a sync would change how the matched entry's place is held.
/// </para>
/// </summary>
public record ImportLine(ImportStatus Status, CalendarOccurrence Occurrence, Guid? Existing, CalendarOccurrence? Before = null, bool UpdatesPlace = false);
