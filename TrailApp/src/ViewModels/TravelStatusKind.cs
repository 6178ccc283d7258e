/*
 * Travel status: Planned by default, then Booked, Over or Cancelled.
 */
namespace TrailApp.ViewModels;

public enum TravelStatusKind
{
    Planned = 0,
    Booked = 1,
    Over = 2,
    Cancelled = 3,
}
