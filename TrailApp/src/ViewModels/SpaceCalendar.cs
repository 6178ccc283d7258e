using Trail.Data;
using Trail.Engine.Plan;
using Trail.Engine.Travel;

using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// A calendar within a Space, paired with its display name, its visibility, and — when the
/// calendar is mirrored — its connection.
/// Projected from a Space's <c>StoredCalendar</c>s so the surfaces can read a calendar's
/// participation and ask to connect/disconnect it.
/// </summary>
public sealed record SpaceCalendar(
    StoredCalendar Calendar,
    Workspace Space,
    string SpaceName,
    bool IsHidden)
{
  /// <summary>The calendar's Uid.</summary>
  public Guid Uid => Calendar.Uid;
  /// <summary>
  /// The stored calendar's own name, unaffected by Label.
  /// </summary>
  public string Name => Calendar.Name;
  /// <summary>The calendar's accent colour.</summary>
  public string Color => Calendar.Color;
  /// <summary>
  /// Defaults to the stored calendar's name when no label is given at construction; setting a label
  /// with init changes only this display text, never Calendar.Name.
  /// </summary>
  public string Label { get; init; } = Calendar.Name;
  /// <summary>The calendar's mirror connection, or <c>null</c> if it has none.</summary>
  public CalendarConnection? Connection { get; init; }
  /// <summary>
  /// True exactly when a connection was supplied, so a calendar counts as connected only if it has
  /// a mirror connection.
  /// </summary>
  public bool IsConnected => Connection is not null;
}

/// <summary>
/// A calendar entry of some kind paired with the calendar it lives on and the Space it was
/// projected from.
/// </summary>
public sealed record PlacedEntry(PeriodEntry Entry, Workspace Space, SpaceCalendar Calendar)
{
  /// <summary>The trip when this is a planned-trip-day entry; null otherwise.</summary>
  public PlannedTripDay? Trip { get; init; }
  /// <summary>The trip-defined event when this is a trip-subkind event (a flight, train,
  /// check-in…); null otherwise.</summary>
  public PlannedTripItem? TripItem { get; init; }
  /// <summary>The trip folder this item says "open" on — its own trip day when an entry, else its
  /// trip item's; null when it has neither.</summary>
  public string? TripPath => Trip?.Trip.Path ?? TripItem?.Trip.Path;
}
