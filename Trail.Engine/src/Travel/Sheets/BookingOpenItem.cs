/*
 * Defines the items a booking still leaves open as one record hierarchy, serialized by
 * System.Text.Json with a "kind" property naming each concrete record.
 */
using System.Text.Json.Serialization;

namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// Reading JSON as BookingOpenItem depends on the "kind" value to pick a derived record, since the
/// abstract base cannot be created itself.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(BookingOpenVariant), "variant")]
[JsonDerivedType(typeof(BookingOpenUndecided), "undecided")]
[JsonDerivedType(typeof(BookingOpenUndated), "undated")]
[JsonDerivedType(typeof(BookingOpenNoTime), "noTime")]
public abstract record BookingOpenItem(BookingSection Section, string Subject);

public sealed record BookingOpenVariant(
    BookingSection Section,
    string Subject,
    IReadOnlyList<BookingOption> Options) : BookingOpenItem(Section, Subject);

/// <summary>
/// Unlike BookingOpenVariant, it also carries an optional date and price beside its options.
/// </summary>
public sealed record BookingOpenUndecided(
    BookingSection Section,
    string Subject,
    BookingWhen? When,
    BookingPrice? Price,
    IReadOnlyList<BookingOption> Options) : BookingOpenItem(Section, Subject);
