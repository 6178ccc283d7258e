using System.Globalization;

namespace Trail.Engine.Ledger;

/// <summary>Calendar days written as ISO <c>yyyy-MM-dd</c> text, and the arithmetic on them.</summary>
public static class IsoDays
{
    /// <summary>The day as <c>yyyy-MM-dd</c>.</summary>
    public static string Format(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>A day written exactly as <c>yyyy-MM-dd</c>; null for anything else, or a day that does not exist.</summary>
    public static DateOnly? ParseTitle(string? text) =>
        DateOnly.TryParseExact(text?.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? day : null;

    /// <summary>A day, or the UTC day of a timestamp (<c>2024-03-01T23:30:00-02:00</c> is 2024-03-02); null when neither reads.</summary>
    public static DateOnly? ParseUtc(string? text)
    {
        if (ParseTitle(text) is { } day) return day;
        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
            ? DateOnly.FromDateTime(at.UtcDateTime) : null;
    }

    /// <summary>The days from <paramref name="from"/> to <paramref name="to"/>, negative when <paramref name="to"/> comes first.</summary>
    public static int DaysBetween(DateOnly from, DateOnly to) => to.DayNumber - from.DayNumber;

    /// <summary>The day <paramref name="days"/> days on; null past the calendar's ends.</summary>
    public static DateOnly? Add(DateOnly day, long days)
    {
        var number = day.DayNumber + days;
        return number < DateOnly.MinValue.DayNumber || number > DateOnly.MaxValue.DayNumber
            ? null : DateOnly.FromDayNumber((int)number);
    }
}
