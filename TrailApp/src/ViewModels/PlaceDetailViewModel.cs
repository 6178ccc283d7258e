using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Seed;
using Trail.Engine.Text;
using Trail.Engine.Travel;
using Trail.Print.Sheets;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>The detail of one tour-log place — a country, state, city, or a
/// sight/stay/eatery/relax/event/trip/vehicle/excursion place. Nothing to edit: <see cref="Show"/>
/// fills the page from the travel board, with <see cref="Path"/> naming the note shown and
/// <see cref="Summary"/> holding its rendered description.</summary>
public partial class PlaceDetailViewModel : ViewModelBase
{
    private TravelBoard? _board;

    /// <summary>The facts that apply to this place's <see cref="PlaceType"/>, in display order; a
    /// fact with no value is left out.</summary>
    public ObservableCollection<PlaceFact> Facts { get; } = new();

    /// <summary>The place's highlights, one line each. Empty for a place with no highlights.</summary>
    public ObservableCollection<string> Highlights { get; } = new();

    /// <summary>The vehicle's rooms, each with its description. Empty for anything that isn't a
    /// vehicle, and for a vehicle without a single cabin.</summary>
    public ObservableCollection<PlaceFact> Cabins { get; } = new();

    /// <summary>The trips this place belongs to, each with the lines of its stops here. Empty for a
    /// place no trip mentions.</summary>
    public ObservableCollection<RelatedTripView> Related { get; } = new();

    [ObservableProperty]
    public partial PictureView? Hero { get; set; }

    /// <summary>The picture of each cabin, in the same order as <see cref="Cabins"/> — loaded
    /// alongside the names so the pairing can't drift.</summary>
    public List<PictureView> CabinPictures { get; } = new();

    /// <summary>The images shown under Gallery — empty for most.</summary>
    public ObservableCollection<PictureView> Gallery { get; } = new();

    [ObservableProperty]
    public partial string Path { get; set; } = "";

    [ObservableProperty]
    public partial PlaceType Type { get; set; }

    [ObservableProperty]
    public partial string Title { get; set; } = "";

    [ObservableProperty]
    public partial string Meta { get; set; } = "";

    /// <summary>The calendar entries at this place or at a place inside it (a city's or country's
    /// places, a country's cities), each with its day, hours and the inner place's name.</summary>
    public ObservableCollection<PlaceVisitView> Meetings { get; } = new();

    public NoteTextViewModel Note { get; } = new();

    [ObservableProperty]
    public partial string? Description { get; set; } = "";

    /// <summary>The note body rendered for the page.</summary>
    [ObservableProperty]
    public partial string Summary { get; set; } = "";

    /// <summary>What the related-trips notebook says when there are none — per type: a vehicle's,
    /// an excursion's, and any other place's read differently.</summary>
    [ObservableProperty]
    public partial string RelatedEmpty { get; set; } = "";

    /// <summary>What the visits notebook says when there are none.</summary>
    [ObservableProperty]
    public partial string VisitsEmpty { get; set; } = "";

    /// <summary>A paper print of this place — the picture, the name, the images, the facts, the
    /// cabins and the trips; a vehicle uses the ship's wording for its labels and caveat.</summary>
    public Prospect Prospect()
    {
        // "attraction" is true only for a vehicle, and switches the print's overview, facts and
        // trips labels and its caveat to the ship wording.
        bool attraction = Type == PlaceType.Vehicle;
        string date = Formats.Date(AppServices.Today);
        var picture = (PictureView p) => new ProspectPicture(p.File, p.Caption);
        return new Prospect(
            Title,
            string.IsNullOrWhiteSpace(Description) ? null : Description,
            [TravelWords.Type(Type), Meta],
            Hero is { } hero ? picture(hero) : null,
            [.. Highlights],
            Prose.Blocks(Summary ?? ""),
            new List<ProspectCabin>(Cabins.Select((c, i) => new ProspectCabin(
                c.Label,
                string.IsNullOrWhiteSpace(c.Value) ? null : c.Value,
                i < CabinPictures.Count ? picture(CabinPictures[i]) : null))),
            new List<ProspectFact>(Facts.Select(f => new ProspectFact(f.Label, f.Value))),
            new List<ProspectPicture>(Gallery.Select(picture)),
            new List<ProspectTrip>(Related.Select(r => new ProspectTrip(r.Title, r.When))),
            new ProspectLabels(
                Loc.T("prospect.highlights"),
                attraction ? Loc.T("prospect.overviewShip") : Loc.T("prospect.overview"),
                Loc.T("prospect.cabins"),
                attraction ? Loc.T("prospect.factsShip") : Loc.T("prospect.facts"),
                Loc.T("prospect.gallery"),
                attraction ? Loc.T("prospect.tripsShip") : Loc.T("prospect.trips")),
            attraction ? Loc.T("prospect.caveatShip") : Loc.T("prospect.caveat"),
            SheetFrames.Credit(Loc.T("prospect.footerAnonymous", date)));
    }

    [ObservableProperty] private string printMessage = "";

    [RelayCommand]
    private async Task PrintAsync()
    {
        var picker = AppServices.Picker;
        // Without a picker or a shown place there is nothing to print or nowhere to save, so the
        // command quietly does nothing.
        if (picker is null || Title.Length == 0) return;
        PrintMessage = "";
        try
        {
            // Prospect() reads the view-model's collections, so it runs before Task.Run; only the
            // finished sheet crosses to the worker thread that renders the PDF bytes.
            var sheet = Prospect(); // on the UI thread — it reads the view-model's own lists
            var bytes = await Task.Run(() => ProspectPdf.Pdf(sheet, SheetFrames.Info(sheet.Title, false)));
            // Every character that is invalid in a file name, plus '/', ':' and '\\' on any
            // platform, becomes '-', so a title such as "A/B: C" is offered as "A-B- C.pdf".
            var file = new string(Loc.T("prospect.file", Title).Select(c =>
                System.IO.Path.GetInvalidFileNameChars().Contains(c) || c is '/' or ':' or '\\' ? '-' : c).ToArray());
            var saved = await picker.SaveFileAsync(Loc.T("prospect.saveTitle"), $"{file}.pdf", bytes, SaveKind.Pdf);
            // A null result means the picker was dismissed, so the message stays empty rather than
            // reporting a save.
            if (saved is not null) PrintMessage = Loc.T("print.saved", saved);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only file-system failures are reported on the page; any other exception escapes the
            // command.
            PrintMessage = Loc.T("print.failed", e.Message);
        }
    }

    /// <summary>Show one place's page: its facts, highlights, pictures, cabins, the trips it
    /// belongs to and the calendar visits there.</summary>
    /// <param name="entries">The calendar entries to look for visits in; none when null.</param>
    public void Show(TravelBoard board, string path, string summary,
        IReadOnlyList<PlacedEntry>? entries = null)
    {
        // The message from an earlier print is kept while the same place is refreshed and cleared
        // only when another place is shown.
        if (Path != path) PrintMessage = "";
        Path = path;
        Summary = summary;
        Facts.Clear();
        Highlights.Clear();
        Cabins.Clear();
        CabinPictures.Clear();
        Gallery.Clear();
        var nref = new NoteRef(path);
        IReadOnlyList<string> highlights = Array.Empty<string>();
        string? description = null;
        string? image = null;
        IReadOnlyList<TripPicture> gallery = Array.Empty<TripPicture>();
        // The lookups run in a fixed order and the first match wins: country, state, city, place,
        // vehicle, excursion. A path that matches none keeps the previous Type, Title and Meta,
        // while the lists are still cleared.
        if (board.CountryAt(nref) is { } country)
        {
            (Type, Title, description) = (PlaceType.Country, country.Title, country.Description);
            (highlights, image, gallery) = (country.Highlights, country.Image, country.Gallery);
            // A country's visit is worked out from the board, through Visits.ForCountry, rather
            // than read from a flag on the country.
            var visit = Visits.ForCountry(country, board);
            Meta = visit.Visited
                ? Loc.T("places.visitedOn", visit.LastVisit is null ? Loc.T("places.visited") : Formats.Date(visit.LastVisit))
                : Loc.T("places.notVisited");
            Fact(Loc.T("places.capital"), country.CapitalTitle);
            Fact(Loc.T("places.states"), string.Join(", ",
                country.States.Select(board.StateAt).OfType<TravelState>().Select(s => s.Title)));
            Fact(Loc.T("places.cities"), string.Join(", ",
                country.Cities.Select(board.CityAt).OfType<TravelCity>().Select(c => c.Title)));
        }
        else if (board.StateAt(nref) is { } state)
        {
            (Type, Title, description) = (PlaceType.State, state.Title, state.Description);
            (highlights, image, gallery) = (state.Highlights, state.Image, state.Gallery);
            Meta = state.CountryTitle ?? "";
            Fact(Loc.T("places.country"), state.CountryTitle);
            Fact(Loc.T("places.capital"), state.CapitalTitle);
            Fact(Loc.T("places.cities"), string.Join(", ",
                state.Cities.Select(board.CityAt).OfType<TravelCity>().Select(c => c.Title)));
        }
        else if (board.CityAt(nref) is { } city)
        {
            (Type, Title, description) = (PlaceType.City, city.Title, city.Description);
            (highlights, image, gallery) = (city.Highlights, city.Image, city.Gallery);
            Meta = Visit(city.Visited, city.LastVisit);
            Fact(Loc.T("places.country"), city.CountryTitle);
            // A city-state is its own state, so the state fact is left out rather than repeating
            // the city.
            Fact(Loc.T("places.state"), city.CityState ? null : city.StateTitle);
            Fact(Loc.T("places.geo"), Geo(city.GeoLocation));
            Fact(Loc.T("places.tags"), string.Join(", ", city.Tags));
        }
        else if (board.PlaceAt(nref) is { } place)
        {
            // Sights, stays, eateries and the other place kinds share one branch; their PlaceType
            // comes from the place's kind.
            var type = TravelWords.TypeOfKind(place.Kind);
            (Type, Title, description) = (type, place.Title, place.Description);
            (highlights, image, gallery) = (place.Highlights, place.Image, place.Gallery);
            Meta = Visit(place.Visited, place.LastVisit);
            Fact(Loc.T("places.city"), place.CityTitle);
            Fact(Loc.T("places.country"), place.CountryTitle);
            Fact(Loc.T("places.rating"), TravelWords.Stars(place.Rating));
            Fact(Loc.T("places.accommodationType"), place.AccommodationType);
            Fact(Loc.T("places.accommodationStatus"), place.AccommodationStatus);
            Fact(Loc.T("places.fnbType"), place.FnbType);
            Fact(Loc.T("places.address"), place.Address);
            Fact(Loc.T("places.website"), place.Website);
            Fact(Loc.T("places.geo"), Geo(place.GeoLocation));
            Fact(Loc.T("places.tags"), string.Join(", ", place.Tags));
        }
        else if (board.VehicleAt(nref) is { } vehicle)
        {
            (Type, Title, description) = (PlaceType.Vehicle, vehicle.Title, vehicle.Description);
            (highlights, image, gallery) = (vehicle.Highlights, vehicle.Image, vehicle.Gallery);
            // Empty parts are dropped, so a vehicle with only a mode shows "Mode" and not "Mode ·
            // ".
            Meta = string.Join(" · ", new[] { TravelWords.Mode(vehicle.Mode), vehicle.OperatorTitle }
                .Where(s => !string.IsNullOrEmpty(s)));
            Fact(Loc.T("places.operator"), vehicle.OperatorTitle);
            Fact(Loc.T("places.built"), vehicle.Built);
            Fact(Loc.T("places.refurbished"), vehicle.Refurbished);
            Fact(Loc.T("places.capacity"), vehicle.Capacity?.ToString(Loc.Culture));
            Fact(Loc.T("places.length"), vehicle.Length);
            Fact(Loc.T("places.tonnage"), vehicle.Tonnage);
            Fact(Loc.T("places.website"), vehicle.Website);
            Fact(Loc.T("places.deckPlan"), vehicle.DeckPlan);
            foreach (var c in vehicle.Cabins)
            {
                // A missing cabin description becomes "", which Prospect then treats as no
                // description.
                Cabins.Add(new(c.Name, c.Description ?? ""));
                // Cabins and CabinPictures are filled in the same step, so index i in one always
                // pairs with index i in the other; Prospect relies on this.
                CabinPictures.Add(new(c.Image, c.Name));
            }
        }
        else if (board.ExcursionAt(nref) is { } excursion)
        {
            (Type, Title, description) = (PlaceType.Excursion, excursion.Title, excursion.Description);
            (highlights, image, gallery) = (excursion.Highlights, excursion.Image, excursion.Gallery);
            Meta = string.Join(" · ", new[] { excursion.CityTitle, excursion.Duration }
                .Where(s => !string.IsNullOrEmpty(s)));
            Fact(Loc.T("places.city"), excursion.CityTitle);
            Fact(Loc.T("places.country"), excursion.CountryTitle);
            Fact(Loc.T("places.duration"), excursion.Duration);
            Fact(Loc.T("places.code"), excursion.Code);
            Fact(Loc.T("places.operator"), excursion.OperatorTitle);
            Fact(Loc.T("places.website"), excursion.Website);
        }
        Description = description ?? "";
        foreach (var h in highlights) Highlights.Add(h);
        // A blank image gives no hero picture at all; otherwise the path is trimmed of surrounding
        // spaces.
        Hero = string.IsNullOrWhiteSpace(image) ? null : new PictureView(image.Trim(), null);
        foreach (var p in gallery) Gallery.Add(new(p.Image, p.Caption));
        // The board is kept only after the page has been filled from it.
        _board = board;
        Related.Clear();
        foreach (var r in RelatedTrips.ForNote(board, path) ?? [])
        {
            var trip = r.Trip;
            // Stops that have nothing beyond their day are dropped, so a trip can appear with no
            // stop lines.
            var stops = r.Stops.Select(i => StopLine(trip.Stops[i], trip.Departure)).Where(s => s.Length > 0).ToList();
            // A trip without any dates still gets a visible "no date" label, so its row is never
            // blank.
            Related.Add(new RelatedTripView(trip.Path, trip.Title, TravelWords.Dates(trip) is { Length: > 0 } w ? w : Loc.T("places.noDate"), stops));
        }
        RelatedEmpty = Related.Count > 0 ? "" : Type switch
        {
            PlaceType.Vehicle => Loc.T("places.noTripsVehicle"),
            PlaceType.Excursion => Loc.T("places.noTripsExcursion"),
            _ => Loc.T("places.noTrips"),
        };
        Meetings.Clear();
        // Visits are matched by path. The set holds this note, the places whose city or country is
        // this note, and the cities of this note's country. Ordinal comparison means the paths
        // must match case exactly.
        var related = new HashSet<string>(StringComparer.Ordinal) { path };
        related.UnionWith(board.Places.Where(p => p.City?.Ref == path || p.Country?.Ref == path).Select(p => p.Path));
        related.UnionWith(board.Cities.Where(c => c.Country?.Ref == path).Select(c => c.Path));
        foreach (var p in entries ?? [])
        {
            var e = p.Entry;
            // An entry counts only if its place, resolved by title or note reference, lands inside
            // the related set; an unresolved place is skipped.
            var target = EntryPlaces.Target(e.Place?.Title, e.Place?.Note?.Ref, board);
            if (target is null || !related.Contains(target)) continue;
            // With both start and end times the hours read "9:00–11:00"; with only a start they
            // read "9:00"; with no start they are empty and only the date is shown, even if an end
            // time is recorded.
            var hours = e.Start.Length > 0 && e.End.Length > 0 ? e.Start + "–" + e.End : e.Start;
            var time = hours.Length > 0 ? Formats.Date(e.Day) + " · " + hours : Formats.Date(e.Day);
            // The inner place's name is given only for a visit somewhere inside this place, never
            // for one at the place itself. The last flag is true for an entry that was not
            // attended.
            Meetings.Add(new PlaceVisitView(e.Day, time, e.Text,
                target == path ? null : e.Place?.Title, p.Calendar?.Color, !EntryPlaces.Attended(e.Attendance)));
        }
        VisitsEmpty = Meetings.Count > 0 ? "" : Loc.T("places.noVisits");

        void Fact(string label, string? value)
        {
            // Null, empty and whitespace-only values are left out, so the facts list only what is
            // recorded.
            if (!string.IsNullOrWhiteSpace(value)) Facts.Add(new PlaceFact(label, value));
        }
    }

    /// <summary>What the trip board says about a stop at a place: its day (<see cref="StopDay"/>),
    /// then the clock, an inner excursion's call, the note and the rating, each only if recorded.
    /// Blank for a stop that says nothing beyond its day.</summary>
    public static string StopLine(TripStop stop, string? departure)
    {
        string?[] parts =
        [
            TravelWords.Clock(JourneyText.StopClock(stop, departure)),
            stop.ExcursionTitle is { Length: > 0 } excursion ? Loc.T("places.excursionStop", Formats.PlainLinks(excursion)) : null,
            stop.Note,
            TravelWords.Stars(stop.Rating),
        ];
        // A stop whose clock, excursion, note and rating are all empty yields "", even when its
        // day is known, so a bare day never becomes a line on its own.
        return parts.Any(s => !string.IsNullOrEmpty(s))
            ? string.Join(" · ", new[] { StopDay(stop, departure) }.Concat(parts).Where(s => !string.IsNullOrEmpty(s)))
            : "";
    }

    /// <summary>The date a stop runs on when the dated frame is known
    /// (<see cref="RelativeDays.EndpointDate"/>), else the day number a plain Day N stop speaks,
    /// else nothing.</summary>
    public static string? StopDay(TripStop stop, string? departure)
    {
        // From is preferred to To as the dated endpoint. Without a dated frame this falls back to
        // "Day N", and with neither it gives null.
        var endpoint = Trail.Engine.Travel.RelativeDays.EndpointDate(new RelativeEndpoint(stop.Day, stop.From ?? stop.To), departure);
        return endpoint is { Length: > 0 } ? Formats.DayMonth(endpoint) : stop.Day is { } day ? Loc.T("places.dayNumber", day) : null;
    }

    private static string Visit(bool visited, string? last) =>
        visited ? Loc.T("places.visitedOn", last is null ? Loc.T("places.visited") : Formats.Date(last)) : Loc.T("places.notVisited");

    /// <summary>
    /// Only a pair of exactly two values is shown, as "lat, lon"; any other count gives no geo
    /// fact.
    /// </summary>
    private static string? Geo(IReadOnlyList<string>? geo) => geo is { Count: 2 } ? geo[0] + ", " + geo[1] : null;
}
