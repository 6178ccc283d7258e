using Trail.Engine.Calendar;

namespace Trail.Data;

/// <summary>
/// A stored calendar and the window of its last import.
/// </summary>
public sealed record StoredCalendar(
    Guid Uid,
    string Name,
    string Color,
    string Email,
    CalendarHistory LastImport);

/// <summary>
/// From and To are kept as the strings given at import.
/// </summary>
public sealed record CalendarHistory(
    string From,
    string To,
    IReadOnlyList<CalendarOccurrence> Occurrences);
