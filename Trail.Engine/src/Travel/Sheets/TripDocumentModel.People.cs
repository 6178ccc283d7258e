/*
 * Nests per-person shares, each lines plus a total row, under one labeled, hinted list.
 */
namespace Trail.Engine.Travel.Sheets;

public sealed record TripDocumentPersonShare(
	string Person,
	IReadOnlyList<TripDocumentPersonLine> Lines,
	TripDocumentCostRow Total);

public sealed record TripDocumentPerPerson(
	string Label,
	string Hint,
	IReadOnlyList<TripDocumentPersonShare> People);

/// <summary>
/// Total here is text, not a cost row.
/// </summary>
public sealed record TripDocumentExtension(
	string Title,
	string When,
	string About,
	string Total);
