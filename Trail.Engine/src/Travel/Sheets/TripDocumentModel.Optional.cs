/*
 * Groups a label, its cost rows and one ceiling row.
 */
namespace Trail.Engine.Travel.Sheets;

public sealed record TripDocumentOptional(
	string Label,
	IReadOnlyList<TripDocumentCostRow> Lines,
	TripDocumentCostRow Ceiling);
