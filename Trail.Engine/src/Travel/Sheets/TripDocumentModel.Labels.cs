/*
 * Holds nine caption strings together as one immutable, value-equal record.
 */
namespace Trail.Engine.Travel.Sheets;

public sealed record TripDocumentLabels(
	string FareChosen,
	string Highlights,
	string Overview,
	string Itinerary,
	string Transport,
	string Stays,
	string Costs,
	string Extensions,
	string Gallery);
