using Trail.Engine.Travel;

namespace TrailApp.ViewModels;

/// <summary>
/// The order the trips screen lists its records in: trips by departure, the latest first and
/// those without a date after them; every other kind by title, as the board keeps titles.
/// </summary>
public static class TravelSort
{
    public static IEnumerable<Trip> Trips(IEnumerable<Trip> trips) =>
        trips.OrderBy(t => string.IsNullOrEmpty(t.Departure))
            .ThenByDescending(t => t.Departure ?? "", StringComparer.Ordinal)
            .ThenBy(t => t.Title, TravelBoard.TitleOrder);

    public static IEnumerable<TravelCountry> Countries(IEnumerable<TravelCountry> countries, TravelBoard board) =>
        countries.OrderBy(c => c.Title, TravelBoard.TitleOrder);

    public static IEnumerable<TravelState> States(IEnumerable<TravelState> states) =>
        states.OrderBy(s => s.Title, TravelBoard.TitleOrder);

    public static IEnumerable<TravelCity> Cities(IEnumerable<TravelCity> cities) =>
        cities.OrderBy(c => c.Title, TravelBoard.TitleOrder);

    public static IEnumerable<TravelPlace> Places(IEnumerable<TravelPlace> places) =>
        places.OrderBy(p => p.Title, TravelBoard.TitleOrder);
}
