/*
 * Holds the whole content of a trip sheet as one record value, from headings and pictures through
 * daily plan, journeys and costs to closing text.
 */
namespace Trail.Engine.Travel.Sheets;

using Trail.Engine.Text;

/// <summary>
/// Transport and Stays share the TripDocumentJourney shape. The generated record equality compares
/// the list properties by reference, so two documents built from separate but equal lists are not
/// equal.
/// </summary>
public sealed record TripDocument(
    string Title,
    string Subtitle,
    IReadOnlyList<string> Meta,
    TripDocumentPicture Hero,
    IReadOnlyList<string> Highlights,
    IReadOnlyList<ProseBlock> Overview,
    IReadOnlyList<TripDocumentDay> Days,
    IReadOnlyList<string> Icons,
    IReadOnlyList<TripDocumentJourney> Transport,
    IReadOnlyList<TripDocumentJourney> Stays,
    string TransportHint,
    IReadOnlyList<TripDocumentCostRow> Costs,
    TripDocumentCostRow CostTotal,
    TripDocumentOptional CostOptional,
    TripDocumentPerPerson CostPerPerson,
    IReadOnlyList<TripDocumentExtension> Extensions,
    string ExtensionsHint,
    IReadOnlyList<TripDocumentPicture> Gallery,
    TripDocumentLabels Labels,
    string Caveat,
    string Footer);
