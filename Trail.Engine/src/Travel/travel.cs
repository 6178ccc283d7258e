using System.Text.Json;
using System.Text.Json.Serialization;
using Trail.Engine.Seed;

namespace Trail.Engine.Travel;

/// <summary>What a trip currently is: the stored status, or one derived from its dates.</summary>
public static class TravelStatuses
{
    public const string Planned = "Planned";
    public const string Booked = "Booked";

    /// <summary>Derived: the trip's span entirely lies in the past.</summary>
    public const string Over = "Over";

    public const string Cancelled = "Cancelled";

    public static IReadOnlyList<string> All { get; } = [Planned, Booked, Over, Cancelled];

    /// <summary>The stored word, or <c>null</c> when it is not a known status.</summary>
    public static string Read(string value)
    {
        var word = value?.Trim();
        // The match is ordinal and case-sensitive, so "booked" is rejected while " Booked " is
        // accepted once trimmed.
        return word != null && All.Contains(word, StringComparer.Ordinal) ? word : null;
    }

    /// <summary>The effective status — engraved, else derived from the span. <paramref name="today"/>
    /// is injected so the derivation is testable without freezing the clock.</summary>
    public static string Effective(string travelStatus, string departure, string @return, string today)
    {
        // A stored status of any non-empty text wins here, whether or not Read would have accepted
        // it.
        if (!string.IsNullOrEmpty(travelStatus)) return travelStatus;
        // With no return date the trip is taken to end on its departure day.
        var end = string.IsNullOrEmpty(@return) ? departure : @return;
        // Only the first ten characters of the end date are compared, so a value carrying a time
        // still orders as its day; for example "2024-05-03T18:00" becomes "2024-05-03", which is
        // before a today of "2024-05-04" and gives Over. The ordinal comparison follows the
        // calendar only while both dates share the same year-month-day form.
        return !string.IsNullOrEmpty(end) && string.CompareOrdinal(end.Length > 10 ? end.Substring(0, 10) : end, today) < 0 ? Over : Planned;
    }

    /// <summary>Whether the status is one of those not yet travelled.</summary>
    public static bool IsUpcoming(string status) => status is Planned or Booked;
}

/// <summary>
/// The stored words of the travel enums: each member's name in camelCase.
/// </summary>
public static class TravelVocabulary
{
    /// <summary>The enum as its stored word.</summary>
    public static string Word<T>(T value) where T : struct, Enum => JsonNamingPolicy.CamelCase.ConvertName(value.ToString());

    /// <summary>The enum a word names, or <paramref name="fallback"/> when the word is
    /// not a known one.</summary>
    public static T Read<T>(string word, T fallback) where T : struct, Enum
    {
        var trimmed = word?.Trim();
        // An empty or all-blank word is never matched against the enum names and always gives the
        // fallback.
        if (string.IsNullOrEmpty(trimmed)) return fallback;
        foreach (var value in Enum.GetValues<T>())
            if (Word(value) == trimmed) return value;
        return fallback;
    }

    /// <summary>The booking category a word names, or <c>null</c> when it does not.</summary>
    public static BookingCategory? Category(string word)
    {
        var trimmed = word?.Trim();
        // The cast to the nullable type lets FirstOrDefault yield null on no match instead of the
        // enum's zero value, which would be a real category.
        return Enum.GetValues<BookingCategory>().Cast<BookingCategory?>().FirstOrDefault(c => Word(c.Value) == trimmed);
    }
}

/// <summary>A vocabulary enum as a JSON string. <c>System.Text.Json</c> treats an
/// unknown string as a read error rather than as absent, so the fallback is what keeps
/// an unrecognised word from failing the whole record.</summary>
public abstract class VocabularyJson<T> : JsonConverter<T> where T : struct, Enum
{
    private readonly T _fallback;

    protected VocabularyJson(T fallback) => _fallback = fallback;

    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => reader.TokenType != JsonTokenType.String ? _fallback : TravelVocabulary.Read(reader.GetString(), _fallback);

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => writer.WriteStringValue(TravelVocabulary.Word(value));
}

public sealed class CostUnitJson : VocabularyJson<CostUnit>
{
    /// <summary>
    /// An unknown cost-unit word reads as Total.
    /// </summary>
    public CostUnitJson() : base(CostUnit.Total) { }
}

public sealed class BookingCategoryJson : VocabularyJson<BookingCategory>
{
    /// <summary>
    /// An unknown category word reads as Other.
    /// </summary>
    public BookingCategoryJson() : base(BookingCategory.Other) { }
}

public sealed class BookingStatusJson : VocabularyJson<BookingStatus>
{
    /// <summary>
    /// An unknown booking-status word reads as Booked.
    /// </summary>
    public BookingStatusJson() : base(BookingStatus.Booked) { }
}

/// <summary>
/// A trip: its days, stops, nights and transport legs, its budget, and the notes it
/// links to. Planned, booked, taking place, travelled — one record, because those
/// are one trip at different times.
/// </summary>
public record Trip
{
    /// <summary>The trip note's path.</summary>
    public string Path { get; init; } = "";

    public required string Title { get; init; }
    public string Subtitle { get; init; }
    public string Image { get; init; }
    public IReadOnlyList<string> Highlights { get; init; } = [];
    public IReadOnlyList<TripPicture> Gallery { get; init; } = [];
    public string CountryTitle { get; init; }
    public IReadOnlyList<string> CityTitles { get; init; } = [];
    public string Departure { get; init; }
    public string Return { get; init; }
    public string Currency { get; init; }

    /// <summary>Per-category budget ceilings, in declaration order.</summary>
    public IReadOnlyList<TripBudgetLine> Budget { get; init; } = [];

    /// <summary>Per-country daily rates.</summary>
    public IReadOnlyList<TripRate> Rates { get; init; } = [];

    public string TravelType { get; init; }
    public string TravelStatus { get; init; }

    /// <summary>Effective today — engraved, else derived from the span.</summary>
    public string EffectiveStatus { get; init; }

    public bool Archived { get; init; }

    /// <summary>The date the trip was archived.</summary>
    public string ArchivedOn { get; init; }

    public string ReviewStatus { get; init; }
    public decimal? Rating { get; init; }
    public IReadOnlyList<string> PersonTitles { get; init; } = [];
    public string ExtendsTitle { get; init; }

    public IReadOnlyList<TripDay> Days { get; init; } = [];
    public IReadOnlyList<TripStop> Stops { get; init; } = [];
    public IReadOnlyList<TripNight> Nights { get; init; } = [];
    public IReadOnlyList<TripLeg> Transport { get; init; } = [];

    /// <summary>The country note the trip links to.</summary>
    public Trail.Engine.Seed.NoteRef Country { get; init; }

    /// <summary>The city notes the trip links to.</summary>
    public IReadOnlyList<Trail.Engine.Seed.NoteRef> Cities { get; init; } = [];

    /// <summary>The trip this one extends.</summary>
    public Trail.Engine.Seed.NoteRef ExtendsTrip { get; init; }

    /// <summary>The trips that extend this one.</summary>
    public IReadOnlyList<Trail.Engine.Seed.NoteRef> Extensions { get; init; } = [];

    /// <summary>Every trip in the journal, each with its nested extension family.</summary>
    public static IReadOnlyList<Trip> From(SeedFolder folder)
        => folder.Family("apertrail", "trip").Select(entry =>
            (JsonSerializer.Deserialize<Trip>(entry.Record, SeedFolder.Json)
                ?? throw new SeedException(entry.Path + ": trip record is empty.")) with
            { Path = entry.Path }).ToList();
}
