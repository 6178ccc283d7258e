/*
 * Defines the positional records that make up a cost sheet, whose amounts and dates are
 * preformatted strings such as "100 EUR", plus a JSON converter for the emphasis vocabulary.
 */
namespace Trail.Engine.Travel.Sheets;

public sealed record CostSheetRow(string Label, string Category, string Status, string Amount, string Date, string Reference, string DocumentName);

public sealed class CostSheetEmphasisJson() : VocabularyJson<CostSheetEmphasis>(CostSheetEmphasis.Subtotal);

public sealed record CostSheetTotalRow(string Label, string Amount, string Note, CostSheetEmphasis Emphasis);

public sealed record CostSheetLine(string Label, string Amount);

public sealed record CostSheetOptional(string Label, IReadOnlyList<CostSheetLine> Lines);

public sealed record CostSheetSummary(string Label, string Value);

/// <summary>
/// The eight captions are bound by position, so argument order decides which text lands in each
/// property.
/// </summary>
public sealed record CostSheetLabels(string Bookings, string Settlement, string Booking, string Category, string Status, string Amount, string Date, string Reference);
