using Trail.Engine.Seed;

namespace Trail.Engine.Travel;

/// <summary>Baked cruise ship / vessel snapshot. <see cref="Path"/> is the vessel note path.</summary>
public record TravelVehicle
{
	/// <summary>Vessel note path (URL key).</summary>
	public string Path { get; init; } = "";

	/// <summary>Display name.</summary>
	public required string Title { get; init; }

	/// <summary>Short description for embeds or cards.</summary>
	public string? Description { get; init; }

	/// <summary>Transport mode label (e.g., cruise-ship).</summary>
	public string? Mode { get; init; }

	/// <summary>Operating line (from childOf / company).</summary>
	public string? OperatorTitle { get; init; }

	/// <summary>Date of construction.</summary>
	public string? Built { get; init; }

	/// <summary>Date of last refurbishment.</summary>
	public string? Refurbished { get; init; }

	/// <summary>Typical passenger capacity.</summary>
	public double? Capacity { get; init; }

	/// <summary>Length display string (meters/feet mixed per source).</summary>
	public string? Length { get; init; }

	/// <summary>Gross tonnage expression.</summary>
	public string? Tonnage { get; init; }

	/// <summary>External website URL.</summary>
	public string? Website { get; init; }

	/// <summary>Deck plan URL, if any.</summary>
	public string? DeckPlan { get; init; }

	/// <summary>Primary hero image URL.</summary>
	public string? Image { get; init; }

	/// <summary>Other pictures (path is set when the related entity was baked).</summary>
	public IReadOnlyList<TripPicture> Gallery { get; init; } = Array.Empty<TripPicture>();

	/// <summary>Short highlight bullets.</summary>
	public IReadOnlyList<string> Highlights { get; init; } = Array.Empty<string>();

	/// <summary>Named cabin categories (type / offering are wiki wikilink paths).</summary>
	public IReadOnlyList<VehicleCabin> Cabins { get; init; } = Array.Empty<VehicleCabin>();
}

/// <summary>Baked shore excursion / experience snapshot. <see cref="Path"/> is the note path.</summary>
public record TravelExcursion
{
	/// <summary>Excursion note path (URL key).</summary>
	public string Path { get; init; } = "";

	/// <summary>Display name.</summary>
	public required string Title { get; init; }

	/// <summary>Short description for embeds or cards.</summary>
	public string? Description { get; init; }

	/// <summary>Operating line (from childOf, when set).</summary>
	public string? OperatorTitle { get; init; }

	/// <summary>Typical duration.</summary>
	public string? Duration { get; init; }

	/// <summary>Internal product code.</summary>
	public string? Code { get; init; }

	/// <summary>Country display label (from hasCountry).</summary>
	public string? CountryTitle { get; init; }

	/// <summary>City display label (from hasCity).</summary>
	public string? CityTitle { get; init; }

	/// <summary>External website URL.</summary>
	public string? Website { get; init; }

	/// <summary>Primary hero image URL.</summary>
	public string? Image { get; init; }

	/// <summary>Other pictures (path set when the related entity was baked).</summary>
	public IReadOnlyList<TripPicture> Gallery { get; init; } = Array.Empty<TripPicture>();

	/// <summary>Short highlight bullets.</summary>
	public IReadOnlyList<string> Highlights { get; init; } = Array.Empty<string>();

	/// <summary>Full country note, for wikilinks.</summary>
	public NoteRef? Country { get; init; }

	/// <summary>Full city note, for wikilinks.</summary>
	public NoteRef? City { get; init; }
}
