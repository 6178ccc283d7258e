namespace Trail.Engine.Calendar;

/// <summary>
/// What a calendar import would do with one occurrence (see <see cref="CalendarImport.Plan"/>).
/// The second names are what the import screen and the intake call the same outcome.
/// </summary>
public enum ImportStatus
{
    /// <summary>Nothing is filed under its key: it is added.</summary>
    New,
    /// <summary>Filed, but the end differs: the end and answer are written.</summary>
    Changed,
    /// <summary>Filed, but the answer differs: the answer is written.</summary>
    Answered,
    /// <summary>Filed as it stands.</summary>
    Present,
    /// <summary>Filed, and the calendar has cancelled it.</summary>
    Cancelled,
    /// <summary>Read before and filed, but missing now.</summary>
    Gone,
    /// <summary>A New and a Gone line of one uid: the meeting moved.</summary>
    Moved,
    /// <summary>Already brought in by another import.</summary>
    Imported,
    /// <summary>Filed under another calendar.</summary>
    NotYours,
    Added = New,
    Confirmed = Changed,
    Reported = Answered,
    Unchanged = Present,
    Taken = Gone,
    Shifted = Moved,
}

/// <summary>Why a group of entries is up for cleanup.</summary>
public enum CleanupReason
{
    /// <summary>Linked to a calendar that no longer exists.</summary>
    MissingCalendar,
    /// <summary>Imported with no calendar link, grouped by the name in their source.</summary>
    ImportedWithoutCalendar,
    Missing = MissingCalendar,
}
