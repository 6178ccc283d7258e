using Trail.Engine.Ledger;
using Trail.Engine.Text;

namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// The little controlled words a sheet translates — booking kinds,
/// billing units, the document's own section names — and the fixed sets
/// they fill.
/// </summary>
public static class SheetKeys
{
    /// <summary>
    /// The translation key that names a booking kind.
    /// </summary>
    internal static string Category(BookingCategory category) =>
        "booking.category." + TravelVocabulary.Word(category);

    /// <summary>
    /// The translation key that names a booking kind, by its stored word.
    /// </summary>
    internal static string Category(string category) => "booking.category." + category;

    /// <summary>The key that names the kind of thing a booking is.</summary>
    public static IReadOnlyList<string> BookingCategory { get; } =
        [.. Enum.GetValues<BookingCategory>().Select(c =>
            "booking.category." + TravelVocabulary.Word(c))];

    /// <summary>
    /// The translation key that names a booking's confirmation state.
    /// </summary>
    internal static string Status(BookingStatus status) =>
        "booking.status." + TravelVocabulary.Word(status);

    /// <summary>The key that names where a booking stands.</summary>
    public static IReadOnlyList<string> BookingStatus { get; } =
        [.. Enum.GetValues<BookingStatus>().Select(s =>
            "booking.status." + TravelVocabulary.Word(s))];

    /// <summary>
    /// The translation key that names a cost's billed unit.
    /// </summary>
    internal static string Unit(CostUnit unit) =>
        "costs.unit." + TravelVocabulary.Word(unit);

    /// <summary>The key that names how a cost is billed.</summary>
    public static IReadOnlyList<string> CostUnit { get; } =
        [.. Enum.GetValues<CostUnit>().Select(u =>
            "costs.unit." + TravelVocabulary.Word(u))];

    /// <summary>
    /// The translation key that names one of the document's own sections.
    /// </summary>
    internal static string Section(BookingSection section) =>
        "bookingSheet.section." + BookingSections.Word(section);

    /// <summary>
    /// The sections the document uses, in order.
    /// </summary>
    public static IReadOnlyList<string> BookingSection { get; } = new[]
    {
        "bookingSheet.section.flight",
        "bookingSheet.section.hotel",
        "bookingSheet.section.transport",
        "bookingSheet.section.excursion",
    };

    /// <summary>
    /// The translation key that names a travel mode.
    /// </summary>
    internal static string ModeKey(string mode) => "modals.tripEditor.mode." + mode;

    /// <summary>
    /// The key that names a travel mode.
    /// </summary>
    public static IReadOnlyList<string> Mode { get; } =
        [.. TravelModes.All.Select(m => "modals.tripEditor.mode." + m)];

    /// <summary>
    /// Every key above in one list — the kinds of booking, bookings'
    /// statuses, cost units, the document's own section names, and the
    /// travel modes.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        .. BookingCategory,
        .. BookingStatus,
        .. CostUnit,
        .. BookingSection,
        .. Mode,
    ];
}

/// <summary>
/// Looks up what a vehicle's named cabin is.
/// </summary>
public static class Cabins
{
    /// <summary>
    /// The description of the vehicle's cabin whose name matches, compared
    /// case-folded; <c>null</c> when there is no vehicle, no name, or no
    /// match.
    /// </summary>
    public static string? Description(TravelVehicle? vehicle, string? name)
    {
        // Folding comes first so a null or blank name and an empty fold both end up as "" and stop
        // the search.
        var wanted = CaseFold.Fold(name);
        if (vehicle is null || wanted == "")
        {
            return null;
        }
        // With several cabins whose names fold alike, the first in the vehicle's order wins.
        return vehicle.Cabins.FirstOrDefault(c => CaseFold.Fold(c.Name) == wanted)?.Description;
    }
}

/// <summary>
/// The trip-level defaults a document uses.
/// </summary>
public sealed record SheetSettings(string HomeCurrency = "CHF", string ExportAuthor = "");

/// <summary>
/// The credit a document gives its export's author.
/// </summary>
public static class SheetCredit
{
    /// <summary>
    /// The named credit with the trimmed author, or the anonymous one when
    /// no author is set.
    /// </summary>
    public static string Of(string exportAuthor, Func<string, string> named, Func<string> anonymous)
    {
        // A whitespace-only author counts as no author and gets the anonymous credit.
        var author = JsText.Trim(exportAuthor);
        return author != "" ? named(author) : anonymous();
    }
}

/// <summary>
/// Little fixtures the sheet's own reading leans on in dozens of places —
/// shaping a day, dropping the blanks out of a line — gathered here so
/// each reads as one sentence.
/// </summary>
public static class SheetText
{
    /// <summary>
    /// Shape a stored calendar day — the first ten characters of the value —
    /// the way the language writes a date; nothing for a value with no day
    /// in it.
    /// </summary>
    public static string? FormatDay(string? value, SheetWords words)
    {
        var raw = value ?? "";
        // Only the first ten characters are parsed, so a stored timestamp like "2024-05-01T08:00"
        // is read as its day alone; a shorter value is parsed whole.
        var day = raw.Length > 10 ? raw[..10] : raw;
        // The parsed day is written back through IsoDays.Format before wording, so the words
        // always see a normalised ISO date.
        return IsoDays.ParseTitle(day) is { } d ? words.Date(IsoDays.Format(d)) : null;
    }

    /// <summary>
    /// The trip's dates, the way the document shapes its running head:
    /// both ends, collapsed into one when they name the same day, or the
    /// one that stands when there is only one — nothing at all when
    /// neither parses.
    /// </summary>
    public static string? DateRange(Trip trip, SheetWords words, bool collapseSameDay = false)
    {
        var start = FormatDay(trip.Departure, words);
        var end = FormatDay(trip.Return, words);
        if (start is not null && end is not null)
        {
            // Collapsing compares the worded strings, so two days that word the same are also
            // merged.
            return collapseSameDay && start == end ? start : start + " - " + end;
        }
        // When just one end parses it stands alone, with no dash.
        return start ?? end;
    }

    /// <summary>
    /// A meta line's parts with the blank ones dropped.
    /// </summary>
    public static IReadOnlyList<string> MetaLine(IEnumerable<string> parts) =>
        [.. parts
            .Where(part => !string.IsNullOrEmpty(part) && JsText.Trim(part) != "")
            .Select(part => part)];

    /// <summary>
    /// A number written invariant, without trailing zeros.
    /// </summary>
    public static string JsNumber(decimal value) =>
        value == 0 ? "0" : value.ToString("0.############################", System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// A picture on a trip document, with its caption.
/// </summary>
public sealed record TripDocumentPicture(
    string Src,
    string Caption);

/// <summary>
/// One fare on a trip document entry: its label, description, amount as
/// shown, and whether it was chosen.
/// </summary>
public sealed record TripDocumentFare(
    string Label,
    string Description,
    string Amount,
    bool Chosen);

/// <summary>
/// One entry on a trip document's day timeline.
/// </summary>
public sealed record TripDocumentEntry(
    string? Time,
    string? Place,
    string? Excursion,
    string? About,
    string? Note,
    string? Optional,
    string? Persons,
    IReadOnlyList<TripDocumentFare> Fares);
