using System.Text.Json.Serialization;
using Trail.Engine.Seed;

namespace Trail.Engine.Travel;

// One flight, train, ferry or car leg of a trip. Day is the start day
// of the leg; ToDay is the leg's end day.
//
// Modes are not mutually exclusive: a single car leg can be made of
// several modes, each listed in Segments.
public record TripLeg : ITripCostLine
{
    /// <summary>
    /// Stored values for Direction; IsInbound compares against Inbound exactly.
    /// </summary>
    public const string Outbound = "outbound";
    public const string Inbound = "inbound";

    /// <summary>
    /// Nullable, so a leg may have no start or end day; nothing here checks that ToDay is not
    /// before Day.
    /// </summary>
    public int? Day { get; init; }
    public int? ToDay { get; init; }

    // Direction of travel: outbound (the default) or inbound.
    public string? Direction { get; init; } = Outbound;

    public string? Mode { get; init; }

    public string? Carrier { get; init; }

    public string? Number { get; init; }

    public string? From { get; init; }
    public string? To { get; init; }

    public string? Reference { get; init; }

    public string? Origin { get; init; }
    public string? Destination { get; init; }

    public decimal? Cost { get; init; }
    public string? Currency { get; init; }
    public CostUnit CostUnit { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, as do Variants and Segments, so callers can enumerate
    /// without a null check.
    /// </summary>
    public IReadOnlyList<string> Persons { get; init; } = [];

    public IReadOnlyList<TripVariant> Variants { get; init; } = [];
    public bool Optional { get; init; }
    public bool Chosen { get; init; }

    public string? VehicleTitle { get; init; }

    public int? Alert { get; init; }

    // A car leg's multi-mode composition.
    public IReadOnlyList<TripLegSegment> Segments { get; init; } = [];

    public NoteRef? Vehicle { get; init; }

    /// <summary>
    /// Excluded from JSON so only Direction is stored; a null or any other string counts as
    /// outbound here, and the match is exact and case-sensitive.
    /// </summary>
    [JsonIgnore]
    public bool IsInbound => Direction == Inbound;
}
