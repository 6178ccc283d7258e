/*
 * Four trip tabs; Itinerary is zero and the default, and Overview is last.
 */
namespace TrailApp.ViewModels;

public enum TripTab
{
    Itinerary = 0,
    Costs = 1,
    Bookings = 2,
    Overview = 3,
}
