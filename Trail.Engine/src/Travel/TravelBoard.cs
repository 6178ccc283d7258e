using System.Text.Json;
using System.Runtime.CompilerServices;
using Trail.Engine.Seed;
using Trail.Engine.Text;

namespace Trail.Engine.Travel;

/// <summary>
/// The whole library of travel notes, read into memory once.
/// </summary>
/// <remarks>
/// <para>
/// This is the travel module's reader. It takes a <see cref="SeedFolder"/> and reads
/// the family whole, into typed titled records, because everything in the module is
/// relations between notes and most of what it shows is derived, and there is no way
/// to derive a place's visited-ness from one note without knowing every note's
/// claim. The reader reads everything and hands the viewer a snapshot.
/// </para>
/// <para>
/// The records carry titled relations: a city's country is its title, a stop
/// resolves first as a city and then as a place, an excursion's base is a title. A
/// title can name a note the library does not have. That is not an error here.
/// <see cref="Resolve"/> joins each title to the note it names once the library is
/// known, leaving a null reference for a title no note has.
/// </para>
/// <para>
/// The visited-ness of cities and places also comes from every journey that stops
/// there, which is why <see cref="Resolve"/> derives it after the trips are resolved.
/// </para>
/// </remarks>
public sealed record TravelBoard
{
    /// <summary>
    /// The path index per board, so <see cref="At{T}"/> can answer without a reference
    /// type in the record's identity.
    /// </summary>
    /// <remarks>
    /// A record compares its fields by value, and this dictionary would compare by
    /// identity. The path-to-note relation is one the record's value does not own, so
    /// it lives beside the record: a conditional weak table keyed by the board, built
    /// once per board.
    /// </remarks>
    private static readonly ConditionalWeakTable<TravelBoard, Dictionary<string, object>> Paths = new();

    /// <summary>
    /// The index behind references followed by path.
    /// </summary>
    /// <remarks>
    /// Built once per board and shared by every lookup, so a reference followed from
    /// one read to the next follows the same way.
    /// </remarks>
    private Dictionary<string, object> ByPath =>
        Paths.GetValue(this, board =>
        {
            // TryAdd keeps the first note seen for a path, so if two families ever held the same
            // path, the earlier family in this order would be the one a reference follows.
            var map = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (var note in board.Trips) { map.TryAdd(note.Path, note); }
            foreach (var note in board.Bookings) { map.TryAdd(note.Path, note); }
            foreach (var note in board.Countries) { map.TryAdd(note.Path, note); }
            foreach (var note in board.States) { map.TryAdd(note.Path, note); }
            foreach (var note in board.Cities) { map.TryAdd(note.Path, note); }
            foreach (var note in board.Places) { map.TryAdd(note.Path, note); }
            foreach (var note in board.Vehicles) { map.TryAdd(note.Path, note); }
            foreach (var note in board.Excursions) { map.TryAdd(note.Path, note); }
            return map;
        });

    /// <summary>
    /// The note a followed reference names, or null when the library has no note
    /// there.
    /// </summary>
    /// <remarks>
    /// Followed by path, so two notes that share a title are told apart by the file
    /// each one is and nothing guesses from a name.
    /// </remarks>
    private T? At<T>(NoteRef? reference) where T : class
        => reference is not null && ByPath.TryGetValue(reference.Ref, out var note) ? note as T : null;

    /// <summary>The trip a followed reference names, or null when the library has no note there.</summary>
    public Trip? TripAt(NoteRef? reference) => At<Trip>(reference);

    /// <summary>The country a followed reference names, or null when the library has no note there.</summary>
    public TravelCountry? CountryAt(NoteRef? reference) => At<TravelCountry>(reference);

    /// <summary>The state, province, island or region a followed reference names, or null when the library has no note there.</summary>
    public TravelState? StateAt(NoteRef? reference) => At<TravelState>(reference);

    /// <summary>The city a followed reference names, or null when the library has no note there.</summary>
    public TravelCity? CityAt(NoteRef? reference) => At<TravelCity>(reference);

    /// <summary>The place a followed reference names, or null when the library has no note there.</summary>
    public TravelPlace? PlaceAt(NoteRef? reference) => At<TravelPlace>(reference);

    /// <summary>The vehicle a followed reference names, or null when the library has no note there.</summary>
    public TravelVehicle? VehicleAt(NoteRef? reference) => At<TravelVehicle>(reference);

    /// <summary>The excursion a followed reference names, or null when the library has no note there.</summary>
    public TravelExcursion? ExcursionAt(NoteRef? reference) => At<TravelExcursion>(reference);

    /// <summary>Every trip.</summary>
    public IReadOnlyList<Trip> Trips { get; init; } = [];

    /// <summary>Every booking.</summary>
    public IReadOnlyList<TravelBooking> Bookings { get; init; } = [];

    /// <summary>Every country.</summary>
    public IReadOnlyList<TravelCountry> Countries { get; init; } = [];

    /// <summary>Every state, province, island or region.</summary>
    public IReadOnlyList<TravelState> States { get; init; } = [];

    /// <summary>Every city.</summary>
    public IReadOnlyList<TravelCity> Cities { get; init; } = [];

    /// <summary>Every place (<see cref="PlaceKinds.All"/>).</summary>
    public IReadOnlyList<TravelPlace> Places { get; init; } = [];

    /// <summary>Every vehicle.</summary>
    public IReadOnlyList<TravelVehicle> Vehicles { get; init; } = [];

    /// <summary>Every excursion.</summary>
    public IReadOnlyList<TravelExcursion> Excursions { get; init; } = [];

    /// <summary>Read every travel note in a folder into a board, unresolved.</summary>
    public static TravelBoard From(SeedFolder folder)
    {
        // The raw notes by path, so a claim is read from the frontmatter the manifest
        // already holds and no file is opened again.
        var raw = folder.Manifest.Notes.ToDictionary(n => n.Path, n => n, StringComparer.Ordinal);
        // A path the manifest does not list gets VisitClaim.None rather than failing.
        VisitClaim claim(string path) =>
            raw.TryGetValue(path, out var note)
                ? Visits.Claim(note.Frontmatter, "visited", "lastVisit")
                : VisitClaim.None;

        // The board comes back title-ordered but unresolved: every relation reference stays as the
        // record read it until Resolve runs.
        return Sorted(new TravelBoard
        {
            Trips = Trip.From(folder),
            Bookings = Read<TravelBooking>(folder, "booking", (b, path) => b with { Path = path }),
            Countries = Read<TravelCountry>(folder, "country", (c, path) => c with { Path = path }),
            States = Read<TravelState>(folder, "state", (s, path) => s with { Path = path }),
            Cities = Read<TravelCity>(
                folder, "city", (c, path) => c with { Path = path, Claim = claim(path) }),
            Places = Read<TravelPlace>(
                folder, "place", (p, path) => p with { Path = path, Claim = claim(path) }),
            Vehicles = Read<TravelVehicle>(folder, "vehicle", (v, path) => v with { Path = path }),
            Excursions = Read<TravelExcursion>(
                folder, "excursion", (e, path) => e with { Path = path }),
        });
    }

    /// <summary>The folder's visits, read and resolved in one step.</summary>
    public static TravelBoard Read(SeedFolder folder, string today)
        => From(folder).Resolve(today, Visits.DayVisits(folder));

    /// <summary>
    /// Read one travel family into titled records.
    /// </summary>
    private static IReadOnlyList<T> Read<T>(SeedFolder folder, string family, Func<T, string, T> withPath)
        => [.. folder.Family("apertrail", family).Select(entry =>
            withPath(
                JsonSerializer.Deserialize<T>(entry.Record, SeedFolder.Json)
                    ?? throw new SeedException(entry.Path + ": " + family + " record is empty."),
                entry.Path))];

    /// <summary>The title order every list shows.</summary>
    public static StringComparer TitleOrder => StringComparer.InvariantCulture;

    /// <summary>
    /// Order every list by title.
    /// </summary>
    private static TravelBoard Sorted(TravelBoard board)
        => board with
        {
            Trips = [.. board.Trips.OrderBy(t => t.Title, TitleOrder)],
            Bookings = [.. board.Bookings.OrderBy(b => b.Title, TitleOrder)],
            Countries = [.. board.Countries.OrderBy(c => c.Title, TitleOrder)],
            States = [.. board.States.OrderBy(s => s.Title, TitleOrder)],
            Cities = [.. board.Cities.OrderBy(c => c.Title, TitleOrder)],
            Places = [.. board.Places.OrderBy(p => p.Title, TitleOrder)],
            Vehicles = [.. board.Vehicles.OrderBy(v => v.Title, TitleOrder)],
            Excursions = [.. board.Excursions.OrderBy(e => e.Title, TitleOrder)],
        };

    /// <summary>
    /// The title-keyed index a relation resolves against.
    /// </summary>
    private static Dictionary<string, T> Index<T>(IEnumerable<T> items, Func<T, string> title)
    {
        // Keys are folded titles compared ordinally, so titles that differ only in what Fold
        // removes share one key.
        var index = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (T item in items)
        {
            // Later items overwrite earlier ones, so of two notes whose folded titles match, the
            // one last in the given order wins; callers pass path-ordered lists so the winner is
            // the same on every read.
            index[title(item).Fold()] = item;
        }
        return index;
    }

    /// <summary>
    /// The reference for a title, or null for no title, or a title no note has.
    /// </summary>
    private static NoteRef? Lookup<T>(Dictionary<string, T> index, string title, Func<T, string> path)
        => !string.IsNullOrEmpty(title) && index.TryGetValue(title.Fold(), out T? note)
            ? new(path(note))
            : null;

    /// <summary>
    /// Resolve the titled relations and join the derived facts to the folder's own
    /// records.
    /// </summary>
    public TravelBoard Resolve(
        string today,
        IReadOnlyDictionary<string, IReadOnlyList<string>>? dayVisits = null,
        IEnumerable<EntryAtPlace>? entries = null)
    {
        // A stated time's visit: entries tagged to a place, merged with the folder's
        // own map before any visit is derived.
        if (entries is not null)
        {
            // Entry-derived visits are merged in before any visit is derived, and they are worked
            // out against this unresolved board.
            dayVisits = EntryPlaces.Merge(dayVisits, EntryPlaces.Visits(entries, this, today));
        }

        // Path order here, not title order, fixes which note wins when two notes fold to the same
        // title in Index; the final Sorted call restores title order for display.
        var countries = Countries.OrderBy(c => c.Path, StringComparer.Ordinal).ToList();
        var states = States.OrderBy(s => s.Path, StringComparer.Ordinal).ToList();
        // A city whose state carries its own title is a city-state.
        var cities = Cities
            .OrderBy(c => c.Path, StringComparer.Ordinal)
            .Select(c => c with { CityState = c.StateTitle.Fold() == c.Title.Fold() })
            .ToList();
        // The enumerated kinds first, in their order; a kind foreign to PlaceKinds.All
        // keeps its path order after them.
        var places = Places
            .OrderBy(p =>
            {
                // The kind list is rebuilt for every place compared, and a kind absent from it
                // sorts at int.MaxValue, so all foreign kinds tie and fall to the path order
                // below.
                int position = PlaceKinds.All.ToList().IndexOf(p.Kind);
                return position >= 0 ? position : int.MaxValue;
            })
            .ThenBy(p => p.Path, StringComparer.Ordinal)
            .ToList();
        var countryIndex = Index(countries, c => c.Title);
        var stateIndex = Index(states, s => s.Title);
        var cityIndex = Index(cities, c => c.Title);

        // A city-state gets no state reference even when a state of that title exists, so it never
        // appears in that state's city list below.
        cities = cities
            .Select(c => c with
            {
                Country = Lookup(countryIndex, c.CountryTitle, x => x.Path),
                State = c.CityState
                    ? null
                    : Lookup(stateIndex, c.StateTitle, x => x.Path),
            }).ToList();
        // A state resolves its capital and collects the cities that name it, the
        // other direction of the join a city makes above.
        states = states
            .Select(s => s with
            {
                Country = Lookup(countryIndex, s.CountryTitle, x => x.Path),
                Capital = Lookup(cityIndex, s.CapitalTitle, x => x.Path),
                Cities = [.. cities
                    .Where(c => c.State?.Ref == s.Path)
                    .OrderBy(c => c.Title, TitleOrder)
                    .Select(c => new NoteRef(c.Path))],
            }).ToList();
        // A country resolves its capital and collects the states and cities that name
        // it (the relations are written from the lesser sides, so the country's lists
        // are the other direction).
        countries = countries
            .Select(c => c with
            {
                Capital = Lookup(cityIndex, c.CapitalTitle, x => x.Path),
                States = [.. states
                    .Where(s => s.Country?.Ref == c.Path)
                    .OrderBy(s => s.Title, TitleOrder)
                    .Select(s => new NoteRef(s.Path))],
                Cities = [.. cities
                    .Where(x => x.Country?.Ref == c.Path)
                    .OrderBy(x => x.Title, TitleOrder)
                    .Select(x => new NoteRef(x.Path))],
            }).ToList();
        // Places are resolved before the place index is built, so stops and nights that point at a
        // place see its resolved country and city.
        places = places
            .Select(p => p with
            {
                Country = Lookup(countryIndex, p.CountryTitle, x => x.Path),
                City = Lookup(cityIndex, p.CityTitle, x => x.Path),
            }).ToList();
        var placeIndex = Index(places, p => p.Title);
        var excursions = Excursions
            .OrderBy(e => e.Path, StringComparer.Ordinal)
            .Select(e => e with
            {
                Country = Lookup(countryIndex, e.CountryTitle, x => x.Path),
                City = Lookup(cityIndex, e.CityTitle, x => x.Path),
            }).ToList();
        var excursionIndex = Index(excursions, e => e.Title);
        var vehicleIndex = Index(Vehicles.OrderBy(v => v.Path, StringComparer.Ordinal), v => v.Title);

        // Extension links are cleared here and rebuilt below, so a stale link carried on the
        // incoming record never survives a second Resolve.
        var trips = Trips.OrderBy(t => t.Path, StringComparer.Ordinal).Select(t => t with
        {
            EffectiveStatus = TravelStatuses.Effective(t.TravelStatus, t.Departure, t.Return, today),
            Country = Lookup(countryIndex, t.CountryTitle, x => x.Path),
            Cities = [.. t.CityTitles.Select(title => Lookup(cityIndex, title, x => x.Path))
                .Where(r => r is not null).Select(r => r!)],
            ExtendsTrip = null,
            Extensions = [],
            Stops = [.. t.Stops.Select(stop => ResolveStop(stop, cityIndex, placeIndex, excursionIndex))],
            Nights = [.. t.Nights.Select(night => night with
            {
                Accommodation = Lookup(placeIndex, night.AccommodationTitle, x => x.Path),
            })],
            Transport = [.. t.Transport.Select(leg =>
            {
                // Segment ends are filled in before the vehicle is looked up, so the lookup uses
                // the title on the leg as completed.
                TripLeg ends = LegSegments.WithSegmentEnds(leg);
                return ends with
                {
                    Vehicle = Lookup(vehicleIndex, ends.VehicleTitle, x => x.Path),
                };
            })],
        }).ToList();

        // The extension relation: a trip's visits flow onto the trip it extends,
        // computed here from the titles the small side wrote. A title that names no
        // note, or a trip's own title, is not a link at all.
        var tripIndex = Index(trips, t => t.Title);
        var extensions = new Dictionary<string, List<Trip>>(StringComparer.Ordinal);
        for (int i = 0; i < trips.Count; i++)
        {
            Trip trip = trips[i];
            // A trip naming itself is skipped by exact title; a name that only folds to its own
            // title still finds the trip in the index and links it to itself.
            if (trip.ExtendsTitle is { Length: > 0 } name
                && name != trip.Title
                && tripIndex.TryGetValue(name.Fold(), out Trip? container))
            {
                // Writing back by index keeps the list in path order while the loop runs, so every
                // container found later is still the unmodified trip.
                trips[i] = trip with { ExtendsTrip = new(container.Path) };
                if (!extensions.TryGetValue(container.Path, out List<Trip>? inner))
                {
                    extensions[container.Path] = inner = [];
                }
                inner.Add(trip);
            }
        }
        // The other direction, in departure order (a continuation reads like the day
        // that follows its container, not in path order).
        trips = [.. trips.Select(t => !extensions.TryGetValue(t.Path, out var inner) ? t : t with
        {
            Extensions = [.. inner
                .OrderBy(x => x.Departure ?? "", StringComparer.Ordinal)
                .Select(x => new NoteRef(x.Path))],
        })];

        // The days each note was visited on, by path, or none.
        IReadOnlyList<string> DayVisits(string path)
            => dayVisits is not null && dayVisits.TryGetValue(path, out var days)
                ? days
                : Array.Empty<string>();

        // The trips each city and place is stayed in, joined with its own claim and
        // its dated visits.
        var index = Visits.Index(trips);
        // Visits are derived only after trips have their extensions, because the trip index reads
        // the resolved trips.
        cities = [.. cities.Select(c =>
        {
            // A note with no dated visits gets an empty list, never null.
            DerivedVisit visit = Visits.Derive(c.Title, c.Claim, index, DayVisits(c.Path));
            return c with { Visited = visit.Visited, LastVisit = visit.LastVisit, VisitedFromTrips = visit.FromTrips };
        })];
        places = [.. places.Select(p =>
        {
            DerivedVisit visit = Visits.Derive(p.Title, p.Claim, index, DayVisits(p.Path));
            return p with { Visited = visit.Visited, LastVisit = visit.LastVisit, VisitedFromTrips = visit.FromTrips };
        })];

        // Bookings and vehicles pass through unchanged; only the lists rebuilt above replace the
        // board's own.
        return Sorted(this with
        {
            Trips = trips,
            Countries = countries,
            States = states,
            Cities = cities,
            Places = places,
            Excursions = excursions,
        });
    }

    /// <summary>Resolve a stop's place: a city first, then any kind of place.</summary>
    /// <remarks>
    /// A stop's place is one title naming one note, and cities and places share a name
    /// space. A title naming a city resolves as the city. Otherwise the title resolves
    /// as a place of any kind. <see cref="TripStop.TargetKind"/> names which of the
    /// two a resolved stop is, so a downstream that must know can.
    /// </remarks>
    private static TripStop ResolveStop(
        TripStop stop,
        Dictionary<string, TravelCity> cities,
        Dictionary<string, TravelPlace> places,
        Dictionary<string, TravelExcursion> excursions)
    {
        // With an empty or absent title both stay null, so the stop gets no target and no kind.
        TravelCity? city = null;
        TravelPlace? place = null;
        if (!string.IsNullOrEmpty(stop.PlaceTitle))
        {
            // Both lookups run even when a city matches, because the city takes precedence for
            // Target and TargetKind and the place is only the fallback.
            cities.TryGetValue(stop.PlaceTitle.Fold(), out city);
            places.TryGetValue(stop.PlaceTitle.Fold(), out place);
        }
        return stop with
        {
            Target = city is not null ? new NoteRef(city.Path)
                : place is not null ? new NoteRef(place.Path)
                : null,
            TargetKind = city is not null ? "city" : place?.Kind,
            Excursion = !string.IsNullOrEmpty(stop.ExcursionTitle)
                && excursions.TryGetValue(stop.ExcursionTitle.Fold(), out TravelExcursion? ex)
                ? new NoteRef(ex.Path) : null,
        };
    }

    /// <summary>The library's bookings that the given trip holds.</summary>
    public IReadOnlyList<TravelBooking> BookingsFor(Trip trip)
        => [.. Bookings.Where(b => b.TripTitle == trip.Title)];
}
