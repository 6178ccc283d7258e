/*
 * The view model behind one edit sheet for countries, states, cities, vehicles, excursions and
 * other places. OpenAsync fills the pick lists from the board, loads the chosen card into
 * observable properties and keeps a snapshot of its fields. Fields turns the visible values into a
 * JSON dictionary of stored keys. Save and Delete open a database, get a writer, write the change,
 * then close the sheet and run the saved callback. Type decides both which sections show and which
 * keys Fields emits, so it must be set before Fields runs.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using Trail.Data;
using Trail.Engine.Seed;
using Trail.Engine.Travel;
using Trail.Print;
using Trail.Sync;
using TrailApp.Services;
using static TrailApp.Localization.Loc;

namespace TrailApp.ViewModels;

/// <summary>The place sheet — one panel whose sections show for what is open: every kind of place its fields, a vehicle's cabins and figures.</summary>
public partial class PlaceSheetViewModel(Func<Task> saved) : TravelSheet(saved)
{
    /// <summary>
    /// Id of the open card, looked up from the path in the context's id map; it stays null for a
    /// new card until AddAsync returns one.
    /// </summary>
    private Guid? _uid;
    /// <summary>
    /// Field snapshot taken at open and handed to Writes.SaveAsync as the before state; null for a
    /// new card.
    /// </summary>
    private IReadOnlyDictionary<string, JsonElement>? _before;
    /// <summary>
    /// Card name; for a new card it is filled after the add as "app/{Entity}/{uid}".
    /// </summary>
    private string? _path;

    /// <summary>What is open — a country, state, city, vehicle, excursion or any other place.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCountry), nameof(IsState), nameof(IsCity), nameof(IsPlace), nameof(IsVehicle), nameof(IsExcursion), nameof(IsAccommodation), nameof(IsFnb), nameof(HasCountry), nameof(HasCity), nameof(HasCapital), nameof(HasGeo))]
    public partial PlaceType Type { get; set; }

    public bool IsCountry => Type == PlaceType.Country;
    public bool IsState => Type == PlaceType.State;
    public bool IsCity => Type == PlaceType.City;
    /// <summary>
    /// True for every type that TravelWords.KindOf maps to a kind; that same kind is written as
    /// "kind" in Fields.
    /// </summary>
    public bool IsPlace => TravelWords.KindOf(Type) != null;
    public bool IsVehicle => Type == PlaceType.Vehicle;
    public bool IsExcursion => Type == PlaceType.Excursion;
    public bool IsAccommodation => Type == PlaceType.Accommodation;
    public bool IsFnb => Type == PlaceType.Fnb;
    /// <summary>
    /// These flags choose both the visible sections and the keys Fields writes, so changing one
    /// changes what gets saved.
    /// </summary>
    public bool HasCountry => Type is not (PlaceType.Country or PlaceType.Vehicle);
    public bool HasCity => IsPlace || IsExcursion;
    public bool HasCapital => Type is PlaceType.Country or PlaceType.State;
    public bool HasGeo => IsCity || IsPlace;

    [ObservableProperty] public partial string TitleText { get; set; } = "";
    [ObservableProperty] public partial string Country { get; set; } = "";
    [ObservableProperty] public partial string State { get; set; } = "";
    [ObservableProperty] public partial string City { get; set; } = "";
    [ObservableProperty] public partial string Capital { get; set; } = "";
    [ObservableProperty] public partial string Geo { get; set; } = "";
    [ObservableProperty] public partial string Tags { get; set; } = "";
    [ObservableProperty] public partial string Address { get; set; } = "";
    [ObservableProperty] public partial string Website { get; set; } = "";
    [ObservableProperty] public partial TravelChoice? Rating { get; set; }
    [ObservableProperty] public partial string AccommodationType { get; set; } = "";
    [ObservableProperty] public partial string AccommodationStatus { get; set; } = "";
    [ObservableProperty] public partial string FnbType { get; set; } = "";
    [ObservableProperty] public partial TravelChoice? Mode { get; set; }
    [ObservableProperty] public partial string Operator { get; set; } = "";
    [ObservableProperty] public partial string Built { get; set; } = "";
    [ObservableProperty] public partial string Refurbished { get; set; } = "";
    [ObservableProperty] public partial string Capacity { get; set; } = "";
    [ObservableProperty] public partial string Length { get; set; } = "";
    [ObservableProperty] public partial string Tonnage { get; set; } = "";
    [ObservableProperty] public partial string DeckPlan { get; set; } = "";
    [ObservableProperty] public partial string Duration { get; set; } = "";
    [ObservableProperty] public partial string Code { get; set; } = "";
    [ObservableProperty] public partial string Description { get; set; } = "";
    [ObservableProperty] public partial string HighlightsText { get; set; } = "";
    [ObservableProperty] public partial string Summary { get; set; } = "";
    /// <summary>
    /// Title as loaded, compared in Save to tell whether the card is being renamed.
    /// </summary>
    private string _title = "";

    public ObservableCollection<string> Countries { get; } = [];
    public ObservableCollection<string> States { get; } = [];
    public ObservableCollection<string> Cities { get; } = [];
    public ObservableCollection<string> Companies { get; } = [];
    public ObservableCollection<TravelChoice> Ratings { get; } = [];
    public ObservableCollection<TravelChoice> Modes { get; } = [];
    public ObservableCollection<CabinRow> Cabins { get; } = [];

    /// <summary>The saved card's name, null after a delete.</summary>
    public string? LastSaved { get; private set; }
    public PictureEditor Pictures { get; } = new();
    /// <summary>
    /// Replaced by OpenAsync, so cabins added later share the sheet's picture folder.
    /// </summary>
    private Func<string> _pictureFolder = () => "_resources";

    /// <summary>
    /// Storage name of the entity; Accommodation, Fnb and every other place kind map to "place".
    /// </summary>
    private string Entity => Type switch { PlaceType.Country => "country", PlaceType.State => "state", PlaceType.City => "city", PlaceType.Vehicle => "vehicle", PlaceType.Excursion => "excursion", _ => "place" };

    /// <summary>Open the sheet — empty for the kind; the card's name opens it for that card, null for a new one.</summary>
    public async Task OpenAsync(TravelContext context, PlaceType type, string? path)
    {
        // Type is set first because Entity, the flags and the picture folder all read it.
        Context = context; Type = type; _path = path;
        _uid = path == null ? null : context.Travel.Ids.GetValueOrDefault(path);
        IsNew = path == null; Message = "";
        var board = context.Board;
        Fill(Countries, board.Countries.Select(c => c.Title));
        Fill(States, board.States.Select(s => s.Title));
        Fill(Cities, board.Cities.Select(c => c.Title));
        Fill(Companies, context.Companies);
        // The first choice has a null value, meaning no rating, followed by "1" to "5"; a stored
        // rating of 4 later matches the choice with value "4".
        Fill(Ratings, [new(null, T("trips.noRating")), .. Enumerable.Range(1, 5).Select(r => new TravelChoice(r.ToString(CultureInfo.InvariantCulture), TravelWords.Stars(r)))]);
        // Mode values are the LegMode names in lower case, with a null "none" entry first.
        Fill(Modes, [new(null, T("trips.none")), .. Enum.GetValues<LegMode>().Select(m => new TravelChoice(m.ToString().ToLowerInvariant(), TravelWords.Mode(m.ToString())))]);
        Cabins.Clear();
        // Every text field is cleared so nothing from the previous card remains when the lookup
        // below finds nothing.
        TitleText = Country = State = City = Capital = Geo = Tags = Address = Website = AccommodationType = AccommodationStatus = FnbType = HighlightsText = Description = Code = Duration = DeckPlan = Tonnage = Length = Capacity = Refurbished = Built = Operator = "";
        Rating = Ratings[0]; Mode = Modes[0];
        IReadOnlyList<string> highlights = [];
        string? image = null; IReadOnlyList<TripPicture> gallery = [];
        // The folder is computed on demand from the path given at open and the entity name.
        Func<string> folder = () => PictureFolders.For(path, Entity);
        _pictureFolder = folder;
        NoteRef id = new(path ?? "");
        // A case applies only when its lookup finds the card; otherwise matching moves on to the
        // last case, which tries PlaceAt for any type, and if that fails too the fields stay
        // empty.
        switch (type)
        {
            case PlaceType.Country when board.CountryAt(id) is { } c:
                (TitleText, Capital, Description, highlights, image, gallery) = (c.Title, c.CapitalTitle ?? "", c.Description ?? "", c.Highlights, c.Image, c.Gallery);
                break;
            case PlaceType.State when board.StateAt(id) is { } s:
                (TitleText, Country, Capital, Description, highlights, image, gallery) = (s.Title, s.CountryTitle ?? "", s.CapitalTitle ?? "", s.Description ?? "", s.Highlights, s.Image, s.Gallery);
                break;
            case PlaceType.City when board.CityAt(id) is { } c:
                TitleText = c.Title; Country = c.CountryTitle ?? ""; State = c.StateTitle ?? ""; Description = c.Description ?? ""; highlights = c.Highlights;
                // Shown as "first, second" only when exactly two values are stored, such as [48.8,
                // 2.3] becoming "48.8, 2.3".
                Geo = c.GeoLocation is { Count: 2 } g ? $"{g[0]}, {g[1]}" : "";
                Tags = string.Join(", ", c.Tags);
                (image, gallery) = (c.Image, c.Gallery);
                break;
            case PlaceType.Vehicle when board.VehicleAt(id) is { } v:
                TitleText = v.Title; Operator = v.OperatorTitle ?? ""; Built = v.Built ?? ""; Refurbished = v.Refurbished ?? ""; Length = v.Length ?? ""; Tonnage = v.Tonnage ?? "";
                Website = v.Website ?? ""; DeckPlan = v.DeckPlan ?? ""; Description = v.Description ?? ""; highlights = v.Highlights;
                Capacity = v.Capacity?.ToString(CultureInfo.InvariantCulture) ?? "";
                // Falls back to "none" when the stored mode matches no choice.
                Mode = Modes.FirstOrDefault(m => m.Value == v.Mode) ?? Modes[0];
                foreach (var c in v.Cabins) Cabins.Add(new() { Name = c.Name, Description = c.Description ?? "", Image = c.Image, Folder = folder });
                (image, gallery) = (v.Image, v.Gallery);
                break;
            case PlaceType.Excursion when board.ExcursionAt(id) is { } e:
                TitleText = e.Title; Operator = e.OperatorTitle ?? ""; Duration = e.Duration ?? ""; Code = e.Code ?? ""; Country = e.CountryTitle ?? ""; City = e.CityTitle ?? "";
                Website = e.Website ?? ""; Description = e.Description ?? ""; highlights = e.Highlights;
                (image, gallery) = (e.Image, e.Gallery);
                break;
            case var _ when board.PlaceAt(id) is { } p:
                TitleText = p.Title; Country = p.CountryTitle ?? ""; City = p.CityTitle ?? ""; Address = p.Address ?? ""; Website = p.Website ?? ""; Description = p.Description ?? ""; highlights = p.Highlights;
                Geo = p.GeoLocation is { Count: 2 } pg ? $"{pg[0]}, {pg[1]}" : "";
                Tags = string.Join(", ", p.Tags);
                AccommodationType = p.AccommodationType ?? "";
                AccommodationStatus = p.AccommodationStatus ?? "";
                FnbType = p.FnbType ?? "";
                // The stored rating is cast to int and written as an invariant string to find its
                // choice, so 4 matches "4"; a missing or unmatched rating shows as no rating.
                Rating = Ratings.FirstOrDefault(r => r.Value == (p.Rating is { } pr ? ((int)pr).ToString(CultureInfo.InvariantCulture) : null)) ?? Ratings[0];
                (image, gallery) = (p.Image, p.Gallery);
                break;
        }
        // Highlights appear one per line; Fields splits them back with Lines.
        HighlightsText = string.Join('\n', highlights);
        _title = TitleText;
        Pictures.Show(image, gallery.Select(g => (g.Image, g.Caption)), folder);
        // New cards get a heading keyed by type, such as "placeNew.City"; existing ones show their
        // title.
        Heading = IsNew ? T($"placeNew.{type}") : TitleText;
        if (path == null) Summary = "";
        else
        {
            await using var db = AppServices.OpenDb();
            // The summary is read from the database, not the board, and only for an existing card.
            Summary = await Stores.ParaSummaryAsync(db, path);
        }
        // The snapshot is taken after the title, pictures and summary are loaded, so opening and
        // saving without edits yields two matching dictionaries.
        _before = IsNew ? null : Fields();
        IsOpen = true;
    }

    [RelayCommand] private void AddCabin() => Cabins.Add(new() { Folder = _pictureFolder });
    /// <summary>
    /// A null argument is ignored.
    /// </summary>
    [RelayCommand] private void RemoveCabin(CabinRow? cabin) { if (cabin != null) Cabins.Remove(cabin); }

    /// <summary>The coordinates as two figures, null unless the field holds exactly two numbers.</summary>
    private IReadOnlyList<string>? GeoList()
    {
        // "48.8, 2.3" splits into two parts that both parse, so it is returned; "48.8" or "a, b"
        // gives null.
        var parts = Commas(Geo);
        return parts.Count == 2 && parts.All(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) ? parts : null;
    }

    private Dictionary<string, JsonElement> Fields()
    {
        // These keys are written for every type; the sections below add keys only for the types
        // that show them.
        var fields = new Dictionary<string, JsonElement> { ["description"] = Writes.Json(Writes.Blank(Description)), ["highlights"] = Writes.Json(Lines(HighlightsText)), ["summary"] = Writes.Json(Summary.Trim()), ["image"] = Pictures.HeroJson(), ["gallery"] = Pictures.GalleryJson() };
        if (HasCountry) fields["countryTitle"] = Writes.Json(Writes.Blank(Country));
        if (HasCapital) fields["capitalTitle"] = Writes.Json(Writes.Blank(Capital));
        // The state is stored only for cities, although states show a country and a capital
        // instead.
        if (IsCity) fields["stateTitle"] = Writes.Json(Writes.Blank(State));
        if (HasCity) fields["cityTitle"] = Writes.Json(Writes.Blank(City));
        // Geo and tags are written together; geoLocation is null when the text does not parse as
        // two numbers.
        if (HasGeo)
        {
            fields["geoLocation"] = Writes.Json(GeoList());
            fields["tags"] = Writes.Json(Commas(Tags));
        }
        if (IsPlace)
        {
            fields["kind"] = Writes.Json(TravelWords.KindOf(Type));
            fields["address"] = Writes.Json(Writes.Blank(Address));
            fields["website"] = Writes.Json(Writes.Blank(Website));
            // A rating value "1" to "5" is parsed back to an int; the "no rating" choice writes
            // null.
            fields["rating"] = Writes.Json<int?>(Rating?.Value is { } r ? int.Parse(r, CultureInfo.InvariantCulture) : null);
            if (IsAccommodation)
            {
                fields["accommodationType"] = Writes.Json(Writes.Blank(AccommodationType));
                fields["accommodationStatus"] = Writes.Json(Writes.Blank(AccommodationStatus));
            }
            if (IsFnb) fields["fnbType"] = Writes.Json(Writes.Blank(FnbType));
        }
        if (IsVehicle)
        {
            fields["mode"] = Writes.Json(Mode?.Value);
            fields["operatorTitle"] = Writes.Json(Writes.Blank(Operator));
            fields["built"] = Writes.Json(Writes.Blank(Built));
            fields["refurbished"] = Writes.Json(Writes.Blank(Refurbished));
            // Capacity "120" is stored as 120; blank or unparseable text is stored as null.
            fields["capacity"] = Writes.Json<double?>(double.TryParse(Capacity.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var capacity) ? capacity : null);
            fields["length"] = Writes.Json(Writes.Blank(Length));
            fields["tonnage"] = Writes.Json(Writes.Blank(Tonnage));
            fields["website"] = Writes.Json(Writes.Blank(Website));
            fields["deckPlan"] = Writes.Json(Writes.Blank(DeckPlan));
            var cabins = new List<object>();
            // Cabins with blank names are dropped and names are trimmed, so an empty row added by
            // AddCabin is not saved.
            cabins.AddRange(from c in Cabins where c.Name.Trim().Length > 0 select new { name = c.Name.Trim(), description = Writes.Blank(c.Description), image = Writes.Blank(c.Image) });
            fields["cabins"] = Writes.Json(cabins);
        }
        if (IsExcursion)
        {
            // Excursions write their own website key, just as places and vehicles do.
            fields["operatorTitle"] = Writes.Json(Writes.Blank(Operator));
            fields["duration"] = Writes.Json(Writes.Blank(Duration));
            fields["code"] = Writes.Json(Writes.Blank(Code));
            fields["website"] = Writes.Json(Writes.Blank(Website));
        }
        return fields;
    }

    [RelayCommand] private async Task Save()
    {
        var title = TitleText.Trim();
        if (IsNew)
        {
            // A new card needs a title that no card of the same entity already uses, ignoring
            // case, so "paris" is refused when "Paris" exists.
            if (title.Length == 0) { Message = T("places.needsTitle"); return; }
            var board = Context!.Board;
            // Every type without its own list checks board.Places, so an accommodation cannot
            // reuse a restaurant's title.
            IEnumerable<string?> all = Type switch
            {
                PlaceType.Country => board.Countries.Select(c => c.Title),
                PlaceType.State => board.States.Select(s => s.Title),
                PlaceType.City => board.Cities.Select(c => c.Title),
                PlaceType.Vehicle => board.Vehicles.Select(v => v.Title),
                PlaceType.Excursion => board.Excursions.Select(e => e.Title),
                _ => board.Places.Select(p => p.Title),
            };
            if (all.Any(t => string.Equals(t, title, StringComparison.OrdinalIgnoreCase))) { Message = T("places.titleTaken"); return; }
        }
        // Only an existing card can be renamed; the trimmed title is compared with the title as
        // loaded.
        var renamed = !IsNew && title != _title;
        if (renamed)
        {
            if (title.Length == 0) { Message = T("places.needsTitle"); return; }
            // Refusal returns a message when the rename is not allowed, and the save stops with
            // that message shown.
            if (TravelRenaming.Refusal(Context!.Board, Entity, _path!, title) is { } why) { Message = why; return; }
        }
        // A blank geo field is allowed, but text that is not two numbers stops the save.
        if (HasGeo && Geo.Trim().Length > 0 && GeoList() == null) { Message = T("places.geoInvalid"); return; }
        var fields = Fields();
        await using var db = AppServices.OpenDb();
        // With no writer the method returns and the sheet stays open without a message.
        if (AppServices.WriterFor(db) is not { } writer) return;
        if (_uid is { } uid)
        {
            // Fields are saved against the snapshot first, and the rename runs afterwards using
            // the old and new titles.
            await Writes.SaveAsync(writer, Entity, uid, _before!, fields);
            if (renamed) await TravelRenaming.RenameAsync(db, writer, Entity, uid, _title, title);
        }
        else
        {
            // The title key is only added when creating a card, and an empty summary is left out
            // of the new record.
            fields["title"] = Writes.Json(title);
            if (Summary.Trim().Length == 0) fields.Remove("summary");
            var add = await writer.AddAsync(Entity, fields);
            // The returned id becomes the card's path, which is reported through LastSaved.
            _uid = add; _path = $"app/{Entity}/{_uid}";
        }
        (LastSaved, IsOpen) = (_path, false);
        await Saved();
    }

    [RelayCommand] private async Task Delete()
    {
        // A card that was never saved has no id, so nothing is deleted.
        if (_uid is not { } uid) return;
        await using var db = AppServices.OpenDb();
        if (AppServices.WriterFor(db) is not { } writer) return;
        await writer.DeleteAsync(Entity, uid);
        (LastSaved, IsOpen) = (null, false);
        await Saved();
    }
}
