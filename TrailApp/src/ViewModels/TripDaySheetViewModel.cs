using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Travel;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>Edits a trip day's title and note.
/// Insert and remove shift the days after it, and the trip's stops, nights and legs with them
/// (Trail.Engine.Travel.TripEditing).</summary>
public partial class TripDaySheetViewModel(Func<Task> saved) : TravelSheet(saved)
{
    private int _day;
    private Trip _trip = new() { Title = "" };

    /// <summary>Reads the day's title and note and opens the sheet.</summary>
    public void Open(TravelContext context, Trip trip, int day)
    {
        Context = context;
        _trip = trip;
        _day = day;
        IsNew = false;
        Heading = Loc.T("trips.day", day);
        var sheet = trip.Days.FirstOrDefault(d => d.Day == day);
        Name = sheet?.Title ?? "";
        Note = sheet?.Note ?? "";
        Message = "";
        IsOpen = true;
    }

    [ObservableProperty] public partial string Name { get; set; } = "";
    [ObservableProperty] public partial string Note { get; set; } = "";

    /// <summary>Day sheets as JSON, in day order.</summary>
    private static JsonElement DaysJson(IEnumerable<TripDay> days) =>
        Writes.Json<IReadOnlyList<object>>([.. days.OrderBy(d => d.Day).Select(d => new { d.Day, d.Title, d.Note })]);

    /// <summary>Writes the day's title and note into the open trip.</summary>
    [RelayCommand]
    private async Task Save()
    {
        // The day's old sheet is always dropped first, so a title and note both blank leave no
        // entry for the day.
        var days = _trip.Days.Where(d => d.Day != _day).ToList();
        if (Writes.Blank(Name) is not null || Writes.Blank(Note) is not null)
            days.Add(new TripDay(_day, Writes.Blank(Name), Writes.Blank(Note)));
        await WriteAsync(new() { ["days"] = DaysJson(days) });

        IsOpen = false;
        await Saved();
    }

    /// <summary>Inserts a day and moves the days after it up.</summary>
    [RelayCommand]
    private Task InsertBefore() => ShiftAsync(TripEditing.InsertDayBefore(_trip, _day));

    /// <summary>Removes the day, drops what is on it, and pulls the days after it down.</summary>
    [RelayCommand]
    private Task Remove() => ShiftAsync(TripEditing.RemoveDay(_trip, _day));

    /// <summary>Writes days, stops, nights, and legs.</summary>
    private async Task ShiftAsync(Trip shifted)
    {
        await using var db = AppServices.OpenDb()!;
        if (AppServices.WriterFor(db) is not { } writer) return;
        var ids = Context.Travel;
        await writer.EditAsync("trip", ids.Ids[_trip.Path],
            new Dictionary<string, JsonElement> { ["days"] = DaysJson(shifted.Days) });

        // Only a removal drops stops; fewer stops after the shift means the removed day's stops
        // must be deleted.
        var removing = shifted.Stops.Count < _trip.Stops.Count;
        // Shifted stops keep the original order minus the removed ones, so each surviving original
        // stop pairs with the next one in the queue.
        var kept = new Queue<TripStop>(shifted.Stops);
        for (var i = 0; i < _trip.Stops.Count; i++)
        {
            var before = _trip.Stops[i];
            var id = ids.LineId(_trip.Path, "stops", i);
            // Stops on the removed day have no counterpart in the shifted list, so they are
            // deleted and nothing is dequeued for them.
            if (removing && before.Day == _day)
            {
                if (id is not null) await writer.DeleteAsync("tripStop", id.Value);
                continue;
            }
            var stop = kept.Dequeue();
            // Only stops whose day moved are written; a stop with no stored line id is skipped.
            if (stop.Day != before.Day && id is not null)
                await writer.EditAsync("tripStop", id.Value, new Dictionary<string, JsonElement> { ["day"] = Writes.Json(stop.Day) });
        }
        // Nights are indexed in both trips alike, so the shifted list must hold at least as many
        // nights as the original.
        for (var i = 0; i < _trip.Nights.Count; i++)
        {
            var (checkIn, checkOut) = (_trip.Nights[i].CheckInDay, _trip.Nights[i].CheckOutDay);
            var (shiftedIn, shiftedOut) = (shifted.Nights[i].CheckInDay, shifted.Nights[i].CheckOutDay);
            // Unchanged nights are not written.
            if (checkIn == shiftedIn && checkOut == shiftedOut) continue;
            if (ids.LineId(_trip.Path, "nights", i) is { } id)
                await writer.EditAsync("tripNight", id, new Dictionary<string, JsonElement>()
                {
                    ["checkInDay"] = Writes.Json(shifted.Nights[i].CheckInDay),
                    ["checkOutDay"] = Writes.Json(shifted.Nights[i].CheckOutDay),
                });
        }
        // Legs are matched by index like nights; only those whose day or arrival day moved are
        // written.
        for (var i = 0; i < _trip.Transport.Count; i++)
        {
            var (day, toDay) = (_trip.Transport[i].Day, _trip.Transport[i].ToDay);
            if (day == shifted.Transport[i].Day && toDay == shifted.Transport[i].ToDay) continue;
            if (ids.LineId(_trip.Path, "transport", i) is { } id)
                await writer.EditAsync("tripLeg", id, new Dictionary<string, JsonElement>()
                {
                    ["day"] = Writes.Json(shifted.Transport[i].Day),
                    ["toDay"] = Writes.Json(shifted.Transport[i].ToDay),
                });
        }

        // The sheet closes only after every write has finished.
        IsOpen = false;
        await Saved();
    }

    /// <summary>Writes fields to the open trip, with the given writer or the database's own.</summary>
    private async Task WriteAsync(Dictionary<string, JsonElement> fields,
        Trail.Sync.IRecordWriter? given = null)
    {
        await using var db = AppServices.OpenDb()!;
        if ((given ?? AppServices.WriterFor(db)) is not { } writer) return;
        await writer.EditAsync("trip", Context.Travel.Ids[_trip.Path], fields);
    }
}
