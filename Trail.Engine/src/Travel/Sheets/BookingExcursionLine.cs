/*
 * Holds one excursion entry of a booking sheet as an immutable record, usable wherever an
 * IBookingLine is expected.
 */
namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// Place, Start, From, To, Code, Duration, Operator and Price may be null, while Persons, Choice
/// and State are declared non-nullable.
/// </summary>
public sealed record BookingExcursionLine(
    BookingSection Section,
    string Excursion,
    string? Place,
    BookingWhen? Start,
    string? From,
    string? To,
    bool NextDay,
    string? Code,
    string? Duration,
    string? Operator,
    IReadOnlyList<string> Persons,
    BookingChoice Choice,
    bool ChoiceOpen,
    BookingPrice? Price,
    bool Optional,
    BookingState State) : IBookingLine;
