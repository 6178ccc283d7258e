namespace Trail.Engine.Calendar;

/// <summary>
/// Pulls a private iCalendar address and imports the view of it that
/// lies within the window one load sees.
/// <para>
/// The window opens at the Monday of the current week and spans
/// <see cref="Weeks"/> weeks from there.
/// </para>
/// </summary>
public static class CalendarFeed
{
    /// <summary>Twelve weeks: this week plus the next eleven.</summary>
    public const int Weeks = 12;

    /// <summary>How long a pulled feed is trusted; sooner than this it
    /// is not fetched again.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(15);

    /// <summary>The address as it may be fetched, or none when there
    /// is no address to fetch: a calendar given as `webcal://…` or
    /// `webcals://…` is fetched over HTTPS.</summary>
    public static Uri? Address(string text)
    {
        string address = text.Trim();

        foreach (string prefix in new[] { "webcals://", "webcal://" })
        {
            if (address.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                address = "https://" + address[prefix.Length..];
            }
        }

        // Anything that is not an absolute http or https address with a host, including a blank
        // text, gives none.
        return Uri.TryCreate(address, UriKind.Absolute, out Uri? uri)
            && uri.Scheme is "http" or "https"
            && uri.Host.Length > 0
            ? uri
            : null;
    }

    /// <summary>The span a pull asks for, as "yyyy-MM-dd" dates.</summary>
    public static (string Start, string End) Range(DateOnly today)
    {
        // The window opens at this week's Monday rather than today.
        DateOnly monday = today.AddDays(-((int)today.DayOfWeek + 6) % 7);

        // 7 × 12 − 1 = 83 days after Monday, so the end is the Sunday of the twelfth week and both
        // ends are included.
        return (Iso(monday), Iso(monday.AddDays(7 * Weeks - 1)));
    }

    /// <summary>Whether a feed last read at <paramref name="lastRead"/>
    /// is due another read by <paramref name="now"/>: calendars
    /// without one ‚Äî or with one that is not a time ‚Äî always are, and
    /// the rest only once <see cref="Every"/> has passed.</summary>
    public static bool Due(string lastRead, DateTimeOffset now)
    {
        // A time that does not parse counts as due, so a blank or garbled last read always
        // triggers a fetch.
        return !DateTimeOffset.TryParse(
            lastRead,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out DateTimeOffset last)
            || now - last >= Every;
    }

    private static string Iso(DateOnly day)
    {
        // Invariant culture keeps the digits and separators fixed whatever the machine's culture.
        return day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    }
}
