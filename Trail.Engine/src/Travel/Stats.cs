using System.Collections.Generic;

namespace Trail.Engine.Travel;

/// <summary>Planned and committed spend of the next trip, in its currency.</summary>
public sealed record NextTripBudget(string Currency, decimal? Planned, decimal? Committed);

/// <summary>The next trip and how many days remain until it starts.</summary>
public sealed record NextTrip(Trip Trip, int DaysUntil);

/// <summary>
/// Trip-dashboard statistics shown on the dashboard tiles.
/// </summary>
public sealed record TripDashboardStats(
    IReadOnlyDictionary<string, int> TripCountsByStatus,
    NextTrip NextTrip,
    NextTripBudget NextTripBudget);

/// <summary>Place-dashboard statistics shown on the dashboard tiles.</summary>
public sealed record PlaceDashboardStats(
    int CountriesVisitedCount,
    int CountriesTotalCount,
    int LandmarksVisitedCount,
    int LandmarksTotalCount,
    int PhotoSpotsCapturedCount,
    int PhotoSpotsTotalCount,
    int VehiclesTotalCount);
