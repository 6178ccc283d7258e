using Trail.Engine.Seed;

namespace Trail.Engine.Travel;

/// <summary>
/// A Trip's calm excursion: one concrete stop on a comfort place.
/// </summary>
public record TripStop : ITripCostLine
{
    /// <summary>
    /// The 1-based day the stop belongs to ("Dag 2: ..." heading).
    /// </summary>
    public int? Day { get; init; }

    /// <summary>
    /// The excursion place's display title, when wikilinked.
    /// </summary>
    public string? PlaceTitle { get; init; }

    /// <summary>
    /// True when the place bullet had no wikilink onto a comfort place.
    /// </summary>
    public bool PlaceUnresolved { get; init; }

    /// <summary>
    /// What the stop's From: detail says, when given.
    /// </summary>
    public string? From { get; init; }

    /// <summary>
    /// What the stop's To: detail says, when given.
    /// </summary>
    public string? To { get; init; }

    /// <summary>
    /// The stop's own Notatie detail, when given.
    /// </summary>
    public string? Note { get; init; }

    /// <summary>
    /// The stop's rating, when given.
    /// </summary>
    public decimal? Rating { get; init; }

    /// <summary>
    /// The motif the place links to, when it links to one.
    /// </summary>
    public string? MotifName { get; init; }

    /// <summary>
    /// The excursion heading's own title, when the stop introduces a nested
    /// excursion region.
    /// </summary>
    public string? ExcursionTitle { get; init; }

    /// <summary>
    /// The stop's own Alert: minutes before the stop the reminder fires.
    /// Silent when unset.
    /// </summary>
    public int? Alert { get; init; }

    /// <summary>
    /// Shared cost: the amount the stop costs — what the calculation reads.
    /// </summary>
    public decimal? Cost { get; init; }

    /// <summary>
    /// Shared cost: the code of the money the cost is in.
    /// </summary>
    public string? Currency { get; init; }

    /// <summary>
    /// Shared cost: whether the cost is once or per night.
    /// </summary>
    public CostUnit CostUnit { get; init; }

    /// <summary>
    /// Shared cost: the names that pay, in writing order.
    /// </summary>
    public IReadOnlyList<string> Persons { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Shared cost: the options shown against an empty cost — informative.
    /// </summary>
    public IReadOnlyList<TripVariant> Variants { get; init; } = Array.Empty<TripVariant>();

    /// <summary>
    /// True when the stop carries the line's shared Ja/Nee choice.
    /// </summary>
    public bool Optional { get; init; }

    /// <summary>
    /// True when the stop is the chosen option of the shared Ja/Nee choice.
    /// </summary>
    public bool Chosen { get; init; }

    /// <summary>
    /// The showcase note a link resolved to, when the place bullet carried
    /// one — the same "Open " link a Day Plan region offers.
    /// </summary>
    public NoteRef? Target { get; init; }

    /// <summary>
    /// The target's @place subtype (for example nature or landmark), when the
    /// target is a place and the subtype is declared — lifts the Dutch motif
    /// label, like a Day Plan region.
    /// </summary>
    public string? TargetKind { get; init; }

    /// <summary>
    /// The nested sub-excursion the stop links to, when it does.
    /// </summary>
    public NoteRef? Excursion { get; init; }
}

/// <summary>
/// A Trip's calm accommodation booking with no place link.
/// </summary>
public record TripNight : ITripCostLine
{
    /// <summary>
    /// The accommodation bullet's display title.
    /// </summary>
    public string? AccommodationTitle { get; init; }

    /// <summary>
    /// The 1-based check-in day, when the bullet type names a whole number of
    /// days.
    /// </summary>
    public int? CheckInDay { get; init; }

    /// <summary>
    /// The 1-based check-out day, when the bullet type names one.
    /// </summary>
    public int? CheckOutDay { get; init; }

    /// <summary>
    /// The Checkin: detail, when given.
    /// </summary>
    public string? CheckIn { get; init; }

    /// <summary>
    /// The Checkout: detail, when given.
    /// </summary>
    public string? CheckOut { get; init; }

    /// <summary>
    /// Shared cost: the amount the night costs — what the calculation reads.
    /// </summary>
    public decimal? Cost { get; init; }

    /// <summary>
    /// Shared cost: the code of the money the cost is in.
    /// </summary>
    public string? Currency { get; init; }

    /// <summary>
    /// Shared cost: whether the cost is once or per night.
    /// </summary>
    public CostUnit CostUnit { get; init; }

    /// <summary>
    /// Shared cost: the names that pay, in writing order.
    /// </summary>
    public IReadOnlyList<string> Persons { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Shared cost: the options shown against an empty cost — informative.
    /// </summary>
    public IReadOnlyList<TripVariant> Variants { get; init; } = Array.Empty<TripVariant>();

    /// <summary>
    /// True when the bullet carries the line's shared Ja/Nee choice.
    /// </summary>
    public bool Optional { get; init; }

    /// <summary>
    /// True when the bullet is the chosen option of the shared Ja/Nee choice.
    /// </summary>
    public bool Chosen { get; init; }

    /// <summary>
    /// The accommodation note the place links to.
    /// </summary>
    public NoteRef? Accommodation { get; init; }
}
