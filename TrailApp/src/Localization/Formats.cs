using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Data.Converters;

namespace TrailApp.Localization;

/// <summary>Dates, month and weekday names and amounts in the active
/// language's shapes.</summary>
public static partial class Formats
{
    /// <summary>The active culture with month and weekday abbreviations
    /// taken from the catalog, rebuilt only when the language or the
    /// catalog's lists change.</summary>
    private static DateCulture? _dates;

    internal static CultureInfo Dates
    {
        get
        {
            var months = Loc.T("format.monthsShort");
            var days = Loc.T("format.daysShort");
            // The key joins culture name and both lists, so a language switch or a changed catalog
            // entry rebuilds the culture and anything else reuses it.
            var key = $"{Loc.Culture.Name}|{months}|{days}";
            // Reading and replacing the field without a lock can at worst build the same culture
            // twice.
            if (_dates is { Key: var k } cached && k == key) return cached.Culture;

            // A clone is needed because the active culture may be read-only, and the catalog names
            // must not leak into number or money formatting.
            var culture = (CultureInfo)Loc.Culture.Clone();
            var monthNames = Names(months, 12);
            // The thirteenth entry is the empty slot .NET requires for a thirteenth month, so the
            // catalog list must hold exactly twelve names.
            culture.DateTimeFormat.AbbreviatedMonthNames = [.. monthNames, ""];
            // Genitive forms get the same names, since some cultures use them when a day number is
            // in the pattern and would otherwise bypass the catalog.
            culture.DateTimeFormat.AbbreviatedMonthGenitiveNames = [.. monthNames, ""];
            culture.DateTimeFormat.AbbreviatedDayNames = Names(days, 7);
            _dates = new DateCulture(key, culture);
            return culture;

            // A list with the wrong number of names is a catalog error.
            static string[] Names(string list, int count)
            {
                // For example, "Jan|Feb|...|Dec" splits into twelve names; a missing or extra bar
                // throws rather than shifting months.
                var parts = list.Split('|');
                return parts.Length == count
                    ? parts
                    : throw new FormatException(list);
            }
        }
    }

    private sealed record DateCulture(string Key, CultureInfo Culture);

    public static IValueConverter DateConverter { get; } =
        new FuncValueConverter<string?, string>(Date);

    static readonly string[] DateTimeShapes =
    [
        "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm",
    ];

    /// <summary>An ISO date or date-time in the catalog's pattern; any
    /// other text comes back trimmed.</summary>
    public static string Date(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return "";
        var text = iso.Trim();
        // Dates are parsed invariantly, so the stored shape is fixed whatever the display
        // language.
        if (DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var day))
            return day.ToString(Loc.T("format.date"), Dates);
        if (DateTime.TryParseExact(text, DateTimeShapes, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var moment))
            return moment.ToString(Loc.T("format.dateTime"), Dates);
        return text;
    }

    public static string Moment(DateTime moment) =>
        moment.ToString(Loc.T("format.dateTime"), Dates);

    public static string DayShort(string iso) => Day(iso, Loc.T("format.dayShort"));

    public static string DateCompact(string iso) => Day(iso, Loc.T("format.dateCompact"));

    public static string DayMonth(string iso) => Day(iso, Loc.T("format.dayMonth"));

    static string Day(string iso, string pattern) =>
        DateOnly.TryParseExact(iso.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var day)
            ? day.ToString(pattern, Dates)
            : iso;

    public static string Weekday(DateOnly day) =>
        day.ToString(Loc.T("format.weekday"), Dates);

    public static string MonthYear(DateOnly month) => month.ToString(Loc.T("format.monthYear"), Dates);

    public static string MonthName(DateOnly month) => month.ToString(Loc.T("format.monthName"), Dates);

    public static string MonthShort(DateOnly month) => month.ToString(Loc.T("format.monthShort"), Dates);

    public static string DayLong(string iso) => Day(iso, Loc.T("format.dayLong"));

    /// <summary>The amount with group separators and two fraction digits
    /// in the active culture, followed by the currency.</summary>
    public static string Money(decimal? amount, string currency = "") =>
        amount is not { } value ? "" :
        (value.ToString("N2", Loc.Culture) + ' ' + currency).TrimEnd();

    /// <summary>Each wiki link becomes its label, or its target when it
    /// has no label.</summary>
    public static string PlainLinks(string text) =>
        WikiLink().Replace(text, match =>
            match.Groups[2].Success ? match.Groups[2].Value : match.Groups[1].Value);

    /// <summary>Removes every wiki link and collapses the gaps left behind.</summary>
    public static string WithoutLinks(string text) =>
        System.Text.RegularExpressions.Regex
            .Replace(WikiLink().Replace(text, ""), @"\s{2,}", " ").Trim();

    /// <summary>Removes links whose target matches the title; other links
    /// become plain text.</summary>
    public static string WithoutLinkTo(string text, string title) =>
        System.Text.RegularExpressions.Regex.Replace(
            WikiLink().Replace(text, match =>
                Trail.Engine.Text.CaseFold.TitlesMatch(match.Groups[1].Value, title)
                    ? ""
                    : match.Groups[2].Success ? match.Groups[2].Value : match.Groups[1].Value),
            @"\s{2,}", " ").Trim();

    /// <summary>
    /// Group 1 is the target before any "#section", group 2 the optional label after "|";
    /// "[[Page#Top|here]]" yields "Page" and "here".
    /// </summary>
    [GeneratedRegex(@"\[\[([^\]|#]+)(?:#[^\]|]*)?(?:\|([^\]]+))?\]\]")]
    private static partial Regex WikiLink();
}
