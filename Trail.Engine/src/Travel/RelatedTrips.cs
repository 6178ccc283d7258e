using System;
using System.Collections.Generic;
using System.Linq;
using Trail.Engine.Seed;
using Trail.Engine.Text;

namespace Trail.Engine.Travel {
	/// <summary>
	/// Trips leading back to one seeded record where the record is a *subject* rather
	/// than the trip itself: the place or city a trip stopped at, the person present,
	/// the vehicle used, the excursion made.
	/// </summary>
	public static class RelatedTrips {

		/// <summary>Trips sorted newest departure first, the order given as the tiebreak.</summary>
		private static IReadOnlyList<RelatedTrip> Sorted(IEnumerable<RelatedTrip> matches) {
			// Materialised once so each match keeps a fixed input position to break ties on.
			var all = matches.ToList();
			var sorted = new List<(RelatedTrip Match, int Index)>();
			for (var i = 0; i < all.Count; i++) sorted.Add((all[i], i));
			// List.Sort is not stable, so the input index is the final key; matches that compare
			// equal by date and title keep the order they were given.
			sorted.Sort(Comparer<(RelatedTrip Match, int Index)>.Create((x, y) => {
				var compare = ByDepartureDesc(x.Match, y.Match);
				return compare != 0 ? compare : x.Index.CompareTo(y.Index);
			}));
			var ordered = new List<RelatedTrip>();
			foreach (var pair in sorted) ordered.Add(pair.Match);
			return ordered;
		}

		/// <summary>Newest departure first, undated trips last, title as the tiebreak.</summary>
		private static int ByDepartureDesc(RelatedTrip a, RelatedTrip b) {
			// A missing departure and an empty one both count as undated.
			var aDate = a.Trip.Departure ?? "";
			var bDate = b.Trip.Departure ?? "";
			// Arguments are swapped so later dates sort first; the date strings are compared with
			// the same ordering used for titles, not parsed.
			if (aDate != "" && bDate != "") return TravelBoard.TitleOrder.Compare(bDate, aDate);
			// A dated trip always precedes an undated one, whichever side it is on.
			if (aDate != "") return -1;
			if (bDate != "") return 1;
			// Two undated trips fall back to ascending title order.
			return TravelBoard.TitleOrder.Compare(a.Trip.Title, b.Trip.Title);
		}

		/// <summary>Stop positions where <paramref name="match"/> says a stop concerns the record.</summary>
		private static IReadOnlyList<int> StopsWhere(Trip trip, Func<TripStop, bool> match) {
			var positions = new List<int>();
			// Positions are indexes into Stops, in stop order; an empty list means no stop
			// matched.
			positions.AddRange(Enumerable.Range(0, trip.Stops.Count).Where(i => match(trip.Stops[i])));
			return positions;
		}

		/// <summary>Trips where the place is itself a stop.</summary>
		public static IReadOnlyList<RelatedTrip> AtPlace(TravelBoard board, string title) =>
			Sorted(board.Trips
				.Select(t => new RelatedTrip(t, StopsWhere(t, s => s.PlaceTitle == title)))
				.Where(r => r.Stops.Count > 0));

		/// <summary>Trips where a person was taken.</summary>
		public static IReadOnlyList<RelatedTrip> WithPerson(TravelBoard board, string title) =>
			Sorted(board.Trips.Where(t => t.PersonTitles.Contains(title, StringComparer.Ordinal))
				.Select(t => new RelatedTrip(t, Array.Empty<int>())));

		/// <summary>Trips where a vehicle carried somebody.</summary>
		public static IReadOnlyList<RelatedTrip> OnVehicle(TravelBoard board, string title) =>
			Sorted(board.Trips.Where(t => t.Transport.Any(l => l.VehicleTitle == title))
				.Select(t => new RelatedTrip(t, Array.Empty<int>())));

		/// <summary>Trips where an excursion was made.</summary>
		public static IReadOnlyList<RelatedTrip> WithExcursion(TravelBoard board, string title) =>
			Sorted(board.Trips
				.Select(t => new RelatedTrip(t, StopsWhere(t, s => s.ExcursionTitle == title)))
				.Where(r => r.Stops.Count > 0));

		/// <summary>
		/// Trips where one of these exact titles is a stop's place, the trip's country or
		/// one of its cities — the *same* place, not one that happens to share its name.
		/// Only the matching stops are returned, so a trip naming several of them shows each span.
		/// </summary>
		public static IReadOnlyList<RelatedTrip> Covering(TravelBoard board, IEnumerable<string> titles) {
			// Titles that are blank after trimming are dropped so they cannot match trips with
			// empty fields; duplicate titles collapse into one.
			var wanted = titles.Where(t => JsText.Trim(t) != "").ToHashSet(StringComparer.Ordinal);
			return Sorted(board.Trips
				.Select(t => {
					// A trip is covered when a stop's place is one of the titles, or when the
					// trip's country or one of its cities is. The latter is how a country or
					// city sweeps up the trips that passed through it but never stopped at
					// one of its places.
					var stops = StopsWhere(t, s =>
						!string.IsNullOrEmpty(s.PlaceTitle) && wanted.Contains(s.PlaceTitle));
					// The country is tested first, and the cities are scanned only when the
					// country does not match.
					var passedThrough = (t.CountryTitle != null && wanted.Contains(t.CountryTitle))
						? true
						: t.CityTitles.Any(wanted.Contains);
					// A trip covered only through its country or cities is kept with an empty stop
					// list; trips with neither become null and are filtered out next.
					return stops.Count > 0 || passedThrough ? new RelatedTrip(t, stops) : null!;
				})
				.Where(r => r != null)
				.Select(r => r!));
		}

		/// <summary>
		/// The titles that count as "a place" for a region page: the city itself,
		/// the cities of a state, or a country together with its cities.
		/// </summary>
		public static IReadOnlyList<string> RegionTitles(TravelBoard board, TravelCity city) =>
			new[] { city.Title };

		/// <summary>
		/// Cities the board cannot resolve are skipped, so a state with no resolvable cities yields
		/// no titles and Covering then returns nothing.
		/// </summary>
		public static IReadOnlyList<string> RegionTitles(TravelBoard board, TravelState state) =>
			new List<string>(state.Cities.Select(board.CityAt).Where(c => c != null)
				.Select(c => c!.Title));

		/// <summary>
		/// The country's own title comes first, followed by its resolvable cities.
		/// </summary>
		public static IReadOnlyList<string> RegionTitles(TravelBoard board, TravelCountry country) =>
			new List<string> { country.Title }
				.Concat(country.Cities.Select(board.CityAt).Where(c => c != null).Select(c => c!.Title))
				.ToList();

		/// <summary>
		/// Trips that concern the record a note refers to, by whatever the note records as it.
		/// Null when the note is no record at all.
		/// </summary>
		public static IReadOnlyList<RelatedTrip>? ForNote(TravelBoard board, string path) {
			// The lookups run in a fixed order and the first kind that resolves wins, so a note
			// matching several kinds is treated as a place before a city, state, country, vehicle
			// or excursion.
			var note = new NoteRef(path);
			var place = board.PlaceAt(note);
			if (place != null) return AtPlace(board, place.Title);
			// A place region covers the trips through it: its own stops, plus any trip
			// whose country or cities are among its titles.
			var city = board.CityAt(note);
			if (city != null) return Covering(board, RegionTitles(board, city));
			var state = board.StateAt(note);
			if (state != null) return Covering(board, RegionTitles(board, state));
			var country = board.CountryAt(note);
			if (country != null) return Covering(board, RegionTitles(board, country));
			var vehicle = board.VehicleAt(note);
			if (vehicle != null) return OnVehicle(board, vehicle.Title);
			var excursion = board.ExcursionAt(note);
			if (excursion != null) return WithExcursion(board, excursion.Title);
			// No person lookup is made here, so a note about a person also ends up as null.
			return null;
		}
	}
}
