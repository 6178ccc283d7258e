using System.Globalization;

namespace Trail.Engine.People;

/// <summary>
/// The single birthday form: an exact date <c>yyyy-MM-dd</c>, or <c>--MM-dd</c> when the
/// year is unknown. Input is normalised on the way in, so only these shapes are stored.
/// </summary>
public static class Birthdays
{
    /// <summary>
    /// Tried in this order by TryParseExact; "d.M.yy" maps a two-digit year through the invariant
    /// calendar's century window, so 26.8.26 becomes 2026-08-26.
    /// </summary>
    private static readonly string[] TypedForms =
    {
        "d.M.yyyy", "d.M.yy", "yyyy-MM-dd",
    };

    /// <summary>
    /// Normalises what a user typed or already stored into the single form:
    /// <c>yyyy-MM-dd</c>, or <c>--MM-dd</c> when the year is unknown. Accepts the typed
    /// forms (26.8.2026, 26.8.26, 2026-08-26), a day and month without a year (26.8. or 26.8)
    /// and the stored form --08-26. Unparsable → valid=false and null; blank → valid=true with null.
    /// </summary>
    public static string? Parse(string? text, out bool valid)
    {
        valid = true;
        string t = (text ?? "").Trim();
        if (t.Length == 0) { return null; }
        // An exact typed date wins before the yearless branches, so "26.8.2026" never reaches the
        // dot split that expects two parts.
        if (DateTime.TryParseExact(t, TypedForms, CultureInfo.InvariantCulture, DateTimeStyles.None, out var typed))
        {
            return typed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        string[] p;
        if (t.StartsWith("--", StringComparison.Ordinal))
        {
            var b = t.Substring(2).Split('-');
            // Reorders the stored --MM-dd into day-then-month so both yearless shapes share one
            // validation; any other part count yields an empty array and fails.
            p = b.Length == 2 ? [b[1], b[0]] : Array.Empty<string>();   // --MM-dd → dd.MM
        }
        else
        {
            // Trailing dots are dropped so "26.8." and "26.8" split alike into two parts.
            p = t.TrimEnd('.').Split('.');            // d.M. or d.M
        }
        // NumberStyles.None rejects signs and spaces; month range is checked before DaysInMonth,
        // which throws outside 1–12.
        if (p.Length == 2
            && int.TryParse(p[0], NumberStyles.None, CultureInfo.InvariantCulture, out int d)
            && int.TryParse(p[1], NumberStyles.None, CultureInfo.InvariantCulture, out int m)
            && m is >= 1 and <= 12
            && d >= 1 && d <= DateTime.DaysInMonth(2000, m))
        {
            // Two-digit padding makes 26.8 come out as --08-26.
            return $"--{m:00}-{d:00}";
        }
        // Blank input returned earlier with valid still true; only text that matched no form
        // reaches here.
        valid = false;
        return null;
    }

    /// <summary>The display form: d.M.yyyy, or d.M. when the year is unknown.</summary>
    public static string Typed(string birthday) => HasYear(birthday)
        ? $"{int.Parse(birthday[8..10], CultureInfo.InvariantCulture)}.{int.Parse(birthday[5..7], CultureInfo.InvariantCulture)}.{birthday[..4]}"
        : $"{int.Parse(birthday[^2..], CultureInfo.InvariantCulture)}.{int.Parse(birthday[^5..^3], CultureInfo.InvariantCulture)}.";

    /// <summary>Whether the stored birthday carries a known year.</summary>
    public static bool HasYear(string birthday) => !birthday.StartsWith("--", StringComparison.Ordinal);

    /// <summary>
    /// Projects the birthday onto a day; a birthday without a year lands in the leap year 2000.
    /// </summary>
    public static string AsDay(string birthday) => HasYear(birthday) ? birthday : "2000" + birthday[1..];
}
