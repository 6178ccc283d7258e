/*
 * Immutable records that hold a trip document's content as strings and read-only lists: days with
 * arrival and departure lines, rooms and journeys with fares, cost rows and person lines.
 */
using System.Collections.Generic;

namespace Trail.Engine.Travel.Sheets;

public sealed record TripDocumentLegLine(string Text, string Icon);

/// <summary>
/// Record equality compares the list properties by reference, so two days built with equal but
/// separate lists are not equal.
/// </summary>
public sealed record TripDocumentDay(
    string Label, IReadOnlyList<TripDocumentLegLine> Arrivals,
    IReadOnlyList<TripDocumentLegLine> Departures, string Title,
    string Date, string Note, IReadOnlyList<TripDocumentEntry> Entries);

public sealed record TripDocumentRoom(string Persons, string Optional,
    IReadOnlyList<TripDocumentFare> Fares);

/// <summary>
/// Optional and Persons may be null here, while TripDocumentRoom declares the same fields as
/// non-null.
/// </summary>
public sealed record TripDocumentJourney(
    string Time, string Label, string Detail, string About, string When,
    IReadOnlyList<TripDocumentFare> Fares, string? Optional, string? Persons,
    IReadOnlyList<TripDocumentRoom> Rooms);

public sealed record TripDocumentCostRow(string Label, string Amount);

/// <summary>
/// Amount is nullable, so a person line can carry no amount.
/// </summary>
public sealed record TripDocumentPersonLine(string Label, string Detail, string? Amount);
