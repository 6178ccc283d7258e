/*
 * Renames a travel note and pushes the new title into the records that copy the old one, then
 * counts the edits it made. RenameAsync loads the stored travel board for AppServices.Today and
 * finds the note's path from its uid. It edits the note itself, then walks the board collections
 * that the entity kind selects and sends each change through the writer. Period entries and link
 * references are updated last. Refusal is a separate check that returns a localized message when
 * the new title collides with another note, and null otherwise.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Para;
using Trail.Engine.Seed;
using Trail.Engine.Text;
using Trail.Engine.Travel;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Sync;

namespace TrailApp.ViewModels
{
  public static class TravelRenaming
  {
    public static async Task<TravelRenameOutcome> RenameAsync(
      TrailDb db,
      IRecordWriter writer,
      string entity,
      Guid uid,
      string from,
      string to)
    {
      StoredTravel travel = await Stores.TravelAsync(
        db,
        AppServices.Today);
      TravelBoard board = travel.Board;
      // This is a reverse lookup from uid to path. If the uid is absent, the default pair's null
      // key makes path an empty string.
      string path = travel.Ids.FirstOrDefault(pair => pair.Value == uid).Key ?? "";
      // References are matched by path, not by title, so a reference whose title is already stale
      // still matches. A null reference never matches.
      bool RefersFrom(NoteRef? reference) =>
        reference != null && reference.Ref == path;
      // Bookings hold titles rather than references, so they are matched by comparing each title
      // against the old one with CaseFold.TitlesMatch.
      bool TitleIs(string title) => CaseFold.TitlesMatch(title, from);
      Dictionary<string, JsonElement> fields = Fields(
        ("title", Writes.Json(to)));
      // A city flagged CityState also carries a stateTitle. That field is set in the same edit as
      // the title so the two stay equal.
      if (entity == "city")
      {
        TravelCity? city = board.Cities.FirstOrDefault(c => c.Path == path);
        if (city != null && city.CityState)
          fields["stateTitle"] = Writes.Json(to);
      }
      // The renamed note's own edit is not counted in records.
      await writer.EditAsync(entity, uid, fields);
      int records = 0;
      int lines = 0;
      // Edit looks up the uid for a note path in travel.Ids, writes the given fields, and counts
      // one record.
      async Task Edit(string kind, string notePath, params (string Name, JsonElement Value)[] values)
      {
        await writer.EditAsync(kind, travel.Ids[notePath], Fields(values));
        records += 1;
      }
      // A trip line is addressed by trip path, list name and index. A line with no stored uid is
      // skipped and is not counted in lines.
      async Task EditLine(string kind, Trip trip, string list, int index, string field)
      {
        if (travel.LineId(trip.Path, list, index) is not Guid lineUid) return;
        await writer.EditAsync(kind, lineUid, Fields((field, Writes.Json(to))));
        lines += 1;
      }
      async Task Rename(Func<TravelBooking, bool> names, string field)
      {
        foreach (TravelBooking booking in board.Bookings.Where(names))
          await Edit("booking", booking.Path, (field, Writes.Json(to)));
      }
      async Task RenameStops()
      {
        foreach (Trip trip in board.Trips)
          for (int i = 0; i < trip.Stops.Count; i++)
            if (RefersFrom(trip.Stops[i].Target))
              await EditLine("tripStop", trip, "stops", i, "placeTitle");
      }
      // An entity kind not listed here only gets the title edit above, but period entries and
      // links are still processed afterwards.
      switch (entity)
      {
        case "trip":
          foreach (Trip trip in board.Trips.Where(t => RefersFrom(t.ExtendsTrip)))
            await Edit("trip", trip.Path, ("extendsTitle", Writes.Json(to)));
          await Rename(b => TitleIs(b.TripTitle), "tripTitle");
          break;
        case "country":
          foreach (TravelState state in board.States.Where(s => RefersFrom(s.Country)))
            await Edit("state", state.Path, ("countryTitle", Writes.Json(to)));
          foreach (TravelCity city in board.Cities.Where(c => RefersFrom(c.Country)))
            await Edit("city", city.Path, ("countryTitle", Writes.Json(to)));
          foreach (TravelPlace place in board.Places.Where(p => RefersFrom(p.Country)))
            await Edit("place", place.Path, ("countryTitle", Writes.Json(to)));
          foreach (TravelExcursion excursion in board.Excursions.Where(e => RefersFrom(e.Country)))
            await Edit("excursion", excursion.Path, ("countryTitle", Writes.Json(to)));
          foreach (Trip trip in board.Trips.Where(t => RefersFrom(t.Country)))
            await Edit("trip", trip.Path, ("countryTitle", Writes.Json(to)));
          break;
        case "state":
          foreach (TravelCity city in board.Cities.Where(c => RefersFrom(c.State)))
            await Edit("city", city.Path, ("stateTitle", Writes.Json(to)));
          break;
        case "city":
          foreach (TravelCountry country in board.Countries.Where(c => RefersFrom(c.Capital)))
            await Edit("country", country.Path, ("capitalTitle", Writes.Json(to)));
          foreach (TravelState state in board.States.Where(s => RefersFrom(s.Capital)))
            await Edit("state", state.Path, ("capitalTitle", Writes.Json(to)));
          foreach (TravelPlace place in board.Places.Where(p => RefersFrom(p.City)))
            await Edit("place", place.Path, ("cityTitle", Writes.Json(to)));
          foreach (TravelExcursion excursion in board.Excursions.Where(e => RefersFrom(e.City)))
            await Edit("excursion", excursion.Path, ("cityTitle", Writes.Json(to)));
          // The old title is replaced in the trip's copied cityTitles list. A null from RenameIn
          // skips the edit.
          foreach (Trip trip in board.Trips.Where(t => t.Cities.Any(RefersFrom)))
          {
            IReadOnlyList<string>? cityTitles = Renames.RenameIn(trip.CityTitles, from, to);
            if (cityTitles != null)
              await Edit("trip", trip.Path, ("cityTitles", Writes.Json(cityTitles)));
          }
          // Trip stops whose Target is this city get their placeTitle rewritten, the same as for a
          // renamed place.
          await RenameStops();
          await Rename(b => TitleIs(b.PlaceTitle), "placeTitle");
          break;
        case "place":
          await RenameStops();
          foreach (Trip trip in board.Trips)
            for (int night = 0; night < trip.Nights.Count; night++)
              if (RefersFrom(trip.Nights[night].Accommodation))
                await EditLine(
                  "tripNight", trip, "nights", night, "accommodationTitle");
          // Bookings store one placeTitle for both cities and places. Those booking titles are
          // renamed only when no city also has the old title, so a city's bookings are not renamed
          // by mistake.
          if (!board.Cities.Any(city => TitleIs(city.Title)))
            await Rename(b => TitleIs(b.PlaceTitle), "placeTitle");
          break;
        case "vehicle":
          foreach (Trip trip in board.Trips)
            for (int leg = 0; leg < trip.Transport.Count; leg++)
              if (RefersFrom(trip.Transport[leg].Vehicle))
                await EditLine("tripLeg", trip, "transport", leg, "vehicleTitle");
          break;
        case "excursion":
          foreach (Trip trip in board.Trips)
            for (int stop = 0; stop < trip.Stops.Count; stop++)
              if (RefersFrom(trip.Stops[stop].Excursion))
                await EditLine(
                  "tripStop", trip, "stops", stop, "excursionTitle");
          break;
      }

      int links = 0;
      // Period entries are read without tracking and changed only through the writer. Each
      // matching entry's place field is replaced with the new title and a single-element places
      // array holding the path.
      foreach (PeriodEntryRow e in await db.PeriodEntries
        .AsNoTracking()
        .Where(e => e.PlacePath == path)
        .ToListAsync())
      {
        await writer.EditAsync(
          "entry",
          e.Uid,
          Fields(("place", Writes.Json(new
          {
            title = to,
            places = new[] { path }
          }))));
        links += 1;
      }
      // Link references to the path are renamed separately, and their count is returned apart from
      // records, lines and entries.
      int refs = await LinkRenaming.RenameAsync(
        db,
        writer,
        path,
        from,
        to);
      return new TravelRenameOutcome(records, lines, links, refs);
    }

    /// <summary>
    /// Taken skips the note's own path, so a note can be renamed to a title that matches its
    /// current one. For example, renaming a city to a title some other city already has returns
    /// places.titleTaken.
    /// </summary>
    public static string? Refusal(
      TravelBoard board,
      string entity,
      string path,
      string to)
    {
      bool Taken(string notePath, string title) =>
        notePath != path && CaseFold.TitlesMatch(title, to);
      bool titleTaken = entity switch
      {
        "trip" => board.Trips.Any(t => Taken(t.Path, t.Title)),
        "country" => board.Countries.Any(c => Taken(c.Path, c.Title)),
        "state" => board.States.Any(s => Taken(s.Path, s.Title)),
        "city" => board.Cities.Any(c => Taken(c.Path, c.Title)),
        "place" => board.Places.Any(p => Taken(p.Path, p.Title)),
        "vehicle" => board.Vehicles.Any(v => Taken(v.Path, v.Title)),
        "excursion" => board.Excursions.Any(e => Taken(e.Path, e.Title)),
        _ => false
      };
      if (titleTaken)
        return entity == "trip" ? Loc.T("trips.titleTaken") : Loc.T("places.titleTaken");
      // Cities and places share one title space. A city may not take a place's title, or the
      // reverse, and doing so returns places.titleTakenCityPlace.
      bool siblingTaken = entity switch
      {
        "city" => board.Places.Any(p => Taken(p.Path, p.Title)),
        "place" => board.Cities.Any(c => Taken(c.Path, c.Title)),
        _ => false
      };
      return siblingTaken ? Loc.T("places.titleTakenCityPlace") : null;
    }

    /// <summary>
    /// This wraps LinkRenaming.Fields so both renamers build their edit payloads the same way.
    /// </summary>
    private static Dictionary<string, JsonElement> Fields(
      params (string Name, JsonElement Value)[] fields)
      => LinkRenaming.Fields(fields);
  }
}
