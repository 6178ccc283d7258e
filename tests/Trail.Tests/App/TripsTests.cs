/*
 * Exercises the Trips view models end to end: each test drives a sheet through its commands and
 * then checks the result in a fresh read, on the place page, in the sheet's own segments, or in a
 * device calendar file. The archive test loads a second TripsViewModel, so the value it checks
 * comes from storage rather than from the first model's memory. The calendar test runs inside
 * PlanTests.WithDeviceCalendars. That call seeds the calendars file with one writable calendar and
 * hands the file over, so the test can read what publishing wrote.
 */
using Trail.Engine;
using Trail.Engine.Travel;
using GalleryRow = TrailApp.ViewModels.GalleryRow;
using Trail.Tests.Cli;
using TrailApp.ViewModels;
using Xunit;

namespace Trail.Tests.App;

/// <summary>The Trips area as the program joins it: a sheet writes, and a fresh read shows what it wrote.</summary>
[Collection(AppHome.Name)]
public sealed class TripsTests
{
    [Fact]
    public async Task ATripArchivedFromItsSheetReadsBackArchived()
    {
        var trips = new TripsViewModel();
        await trips.LoadAsync();
        await trips.NewTripCommand.ExecuteAsync(null);
        trips.TripSheet.TitleText = "Filed away";
        await trips.TripSheet.SaveCommand.ExecuteAsync(null);
        // EditTrip reopens the selected trip; the read-back below takes that selection as the
        // saved trip's id.
        await trips.EditTripCommand.ExecuteAsync(null);
        // The sheet's Archived box: ticking it sets IsArchived, then runs ToggleArchive.
        trips.TripSheet.IsArchived = true;
        await trips.TripSheet.ToggleArchiveCommand.ExecuteAsync(null);

        // A second view model loads from storage, so the assertion cannot be met by the first
        // model's sheet in memory.
        var again = new TripsViewModel();
        await again.LoadAsync();
        // IsType fails the test unless SelectedTrip is a string id; that id then selects the same
        // trip in the fresh model.
        again.Select(Assert.IsType<string>(trips.SelectedTrip));
        await again.EditTripCommand.ExecuteAsync(null);
        Assert.True(again.TripSheet.IsArchived);
    }

    [Fact]
    public async Task APictureAddedToAPlacesGalleryShowsOnThePlace()
    {
        var trips = new TripsViewModel();
        await trips.LoadAsync();
        await trips.NewPlaceCommand.ExecuteAsync(PlaceType.City);
        trips.PlaceSheet.TitleText = "Gallery town";
        trips.PlaceSheet.Pictures.Gallery.Add(new GalleryRow("_resources/city/dawn.png", "Dawn"));
        await trips.PlaceSheet.SaveCommand.ExecuteAsync(null);

        // The saved place opens on its page, its picture still naming its file.
        Assert.Equal("_resources/city/dawn.png", Assert.Single(trips.Place.Gallery).Path);
    }

    [Fact]
    public void AddingASegmentToALegSavedWithOneSegmentStartsFromTheTypedLeg()
    {
        // A stored leg with one segment opens as a direct leg; its typed fields become segment one.
        var sheet = new TripLineSheetViewModel(() => Task.CompletedTask);
        var leg = new TripLeg { Number = "CP 1", Origin = "Lisbon", Destination = "Porto", Segments = [new() { Number = "CP 1", Origin = "Lisbon", Destination = "Porto" }] };
        sheet.Open(TravelContext.Empty, new Trip { Title = "North", Transport = [leg] }, TripList.Legs, 0);
        // The destination is changed before a segment is added, so segment one takes the typed
        // Braga rather than the stored Porto.
        sheet.Destination = "Braga";
        sheet.AddSegmentCommand.Execute(null);

        // The new segment starts where segment one ends, at Braga, with no destination yet; the
        // leg's number moves to segment one and the leg's own field is left empty.
        Assert.Equal(["Lisbon-Braga", "Braga-"], sheet.Segments.Select(s => s.Origin + "-" + s.Destination));
        Assert.Equal(("CP 1", ""), (sheet.Segments[0].Number, sheet.LegNumber));
    }

    [Fact]
    public Task ATripPublishedToADeviceCalendarMovesWithTheTrip() => PlanTests.WithDeviceCalendars(new()
    {
        Calendars = [new("travel", "Travel", "", Writable: true)],
    }, async file =>
    {
        var trips = new TripsViewModel();
        await trips.LoadAsync();
        await trips.NewTripCommand.ExecuteAsync(null);
        (trips.TripSheet.TitleText, trips.TripSheet.DepartureDay, trips.TripSheet.ReturnDay) =
            ("Lisbon", DateTime.Today.AddDays(10), DateTime.Today.AddDays(12));
        await trips.TripSheet.SaveCommand.ExecuteAsync(null);
        var calendars = new CalendarsViewModel(() => Task.CompletedTask);
        await calendars.OpenAsync();
        await calendars.StartPublishCommand.ExecuteAsync(null);
        // With travel as the only seeded calendar, StartPublish then SavePublish write the trip's
        // event into it; Days reads it back from the file by its title.
        await calendars.SavePublishCommand.ExecuteAsync(null);
        string[] Days() => [.. file.Read().Events.Where(e => e.Title == "Lisbon").Select(e => e.Start + "/" + e.End)];
        // The event ends the day after the return day, so a trip from today+10 to today+12 is
        // stored as 10/13.
        Assert.Equal([$"{DateTime.Today.AddDays(10):yyyy-MM-dd}/{DateTime.Today.AddDays(13):yyyy-MM-dd}"], Days());

        // A day later, the trip's days on the device follow it.
        await trips.EditTripCommand.ExecuteAsync(null);
        (trips.TripSheet.DepartureDay, trips.TripSheet.ReturnDay) = (DateTime.Today.AddDays(11), DateTime.Today.AddDays(13));
        await trips.TripSheet.SaveCommand.ExecuteAsync(null);
        await calendars.PublishNowCommand.ExecuteAsync(null);
        // There is still one event, now 11/14: publishing moved the existing event rather than
        // adding a second beside the old one.
        Assert.Equal([$"{DateTime.Today.AddDays(11):yyyy-MM-dd}/{DateTime.Today.AddDays(14):yyyy-MM-dd}"], Days());
    });
}
