namespace TrailApp.Services;

/// <summary>
/// Notices that the calendar day has changed since it was last asked.
/// </summary>
public sealed class DayWatch
{
    private readonly Func<string> _today;

    /// <param name="today">What the day is now.</param>
    public DayWatch(Func<string> today)
    {
        _today = today;
        // Read once here, so the first check reports a change only after the day moves on from
        // construction.
        Seen = today();
    }

    /// <summary>The day it last changed to — today, until it has first been asked about.</summary>
    public string Seen { get; private set; }

    /// <summary>
    /// Whether the day has changed since it was last asked — and notes that it has; so that the
    /// same change is not reported twice.
    /// </summary>
    public bool Check(out string previous)
    {
        // Set before the comparison, so the caller gets the earlier day whether or not it changed.
        previous = Seen;
        var now = _today();
        if (now == Seen)
        {
            return false;
        }

        // Updated only on a change, so each new day is reported exactly once.
        Seen = now;
        return true;
    }

    /// <summary>
    /// That the system's time zone is looked up again, rather than kept from the first read of it.
    /// </summary>
    public static void ReadTimeZoneAgain() => TimeZoneInfo.ClearCachedData();
}
