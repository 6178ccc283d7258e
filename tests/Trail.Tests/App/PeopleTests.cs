/*
 * Exercises the People page through the shell's view models on the UI thread. A contact saved from
 * the sheet and one imported from a vCard land in their own lists and show as birthdays on today's
 * plan. A lone contact survives a restart on a fresh database. Device contacts written to a JSON
 * file are imported, published back to a grouped account, reconciled after changes on the device,
 * and carried into a device calendar as birthday events. WithDevice prepares the device file and
 * the shell for the device tests, and the birthday test nests PlanTests.WithDeviceCalendars inside
 * it.
 */
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using Trail.Tests.Cli;
using TrailApp.Desktop;
using TrailApp.Services;
using TrailApp.ViewModels;
using Xunit;

namespace Trail.Tests.App;

/// <summary>The People page: a contact made in its sheet, a vCard brought in, their lists and birthdays; contacts
/// alone kept over a restart; the device's contacts (kept as the desktop program keeps them, in its stand-in's file)
/// brought in and published to.</summary>
[Collection(AppHome.Name)]
public sealed class PeopleTests
{
    [Fact]
    public async Task ContactsOfASheetAndAVCardFillTheirListsAndTheirBirthdaysOpenThem()
    {
        var session = WindowTests.Session;
        await await session.Dispatch(async () =>
        {
            var shell = new MainViewModel();
            await shell.LoadAsync();
            var people = shell.People;
            var today = AppServices.Today;
            people.NewListCommand.Execute(null);
            people.ListSheet.TitleText = "Family";
            await people.ListSheet.SaveCommand.ExecuteAsync(null);
            // The birthday is 1992 followed by today's date without its year, so it falls on
            // today, assuming Today is in yyyy-MM-dd form.
            await people.NewPersonCommand.ExecuteAsync(null);
            (people.Sheet.GivenName, people.Sheet.FamilyName, people.Sheet.BirthdayText) = ("Anna", "Weber", "1992" + today[4..]);
            people.Sheet.Lists.Single(l => l.Title == "Family").IsOn = true;
            await people.Sheet.SaveCommand.ExecuteAsync(null);
            // The vCard BDAY form --MM-DD carries no year; today[5..] supplies today's month and
            // day.
            await people.Import.ReviewAsync("friends.vcf",
                $"BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Ben Keller\r\nN:Keller;Ben;;;\r\nBDAY:--{today[5..]}\r\nEND:VCARD\r\n");
            people.Import.ListName = "Friends";
            await people.Import.ImportCommand.ExecuteAsync(null);

            // Selects the list by its label and returns the titles shown, so each call changes the
            // page's current list.
            string[] Shown(string list)
            {
                people.List = people.ListChoices.Single(c => c.Label == list);
                return [.. people.Contacts.Select(c => c.Title)];
            }
            Assert.Equal(["Ben Keller"], Shown("Friends"));
            Assert.Equal(["Anna Weber"], Shown("Family"));

            // Both birthdays stand on today's plan; one opens its contact with every list shown again.
            await shell.Plan.GoToAsync(today);
            Assert.Contains(shell.Plan.Occasions, o => o.Text.Contains("Anna Weber"));
            shell.Plan.OpenOccasionCommand.Execute(shell.Plan.Occasions.Single(o => o.Text.Contains("Ben Keller")));
            // Opening the occasion switches modules asynchronously, so UI jobs are pumped for up
            // to about two seconds until People is current.
            for (var i = 0; i < 100 && shell.Current != Module.People; i++) { Thread.Sleep(20); Dispatcher.UIThread.RunJobs(); }
            Assert.Equal("Ben Keller", people.Selected?.Title);
            Assert.Contains(people.Selected, people.Contacts);
        }, CancellationToken.None);
    }

    [Fact]
    public async Task ADeviceHoldingOnlyAContactShowsItAfterARestart()
    {
        // The shared database is set aside for a fresh one, and put back after.
        using (AppServices.OpenDb()) { }
        // Pooled SQLite connections keep the file open; clearing the pools releases it so that it
        // can be moved.
        SqliteConnection.ClearAllPools();
        File.Move(AppServices.DatabaseFile, AppServices.DatabaseFile + ".aside");
        try
        {
            await await WindowTests.Session.Dispatch(async () =>
            {
                var first = new MainViewModel();
                await first.LoadAsync();
                await first.People.NewPersonCommand.ExecuteAsync(null);
                (first.People.Sheet.GivenName, first.People.Sheet.FamilyName) = ("Rosa", "Alone");
                await first.People.Sheet.SaveCommand.ExecuteAsync(null);
                // A second shell loads everything from the database anew, acting as the restarted
                // program.
                var restarted = new MainViewModel();
                await restarted.LoadAsync();
                Assert.Contains(restarted.People.Contacts, c => c.Title == "Rosa Alone");
            }, CancellationToken.None);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            // With overwrite set, the database made during the test is replaced by the one set
            // aside.
            File.Move(AppServices.DatabaseFile + ".aside", AppServices.DatabaseFile, overwrite: true);
        }
    }

    /// <summary>Dora and Emil of the given family on the device, in an account of their own.</summary>
    private static Task WithDevice(string family, Func<PeopleViewModel, DeviceFile<FileDeviceContacts.Book>, Task> job) =>
        WindowTests.Session.Dispatch(async () =>
        {
            // Device contacts are read through FileDeviceContacts from the JSON file written
            // below; the finally clause resets the hook to null so later tests run without device
            // contacts.
            Platform.DeviceContacts = new FileDeviceContacts();
            var book = new DeviceFile<FileDeviceContacts.Book>("contacts.json");
            book.Read();   // made empty, as at the program's first look, for the user to fill
            // Two accounts are declared, "home" without groups and "book" with groups. Both cards
            // start in "home", and only the first card has an email address.
            File.WriteAllText(book.Where, $$"""
                { "accounts": [ { "id": "home", "title": "Home" }, { "id": "book", "title": "Book", "hasGroups": true } ],
                  "cards": [ { "id": "1", "account": "home", "card": { "title": "Dora {{family}}", "givenName": "Dora", "familyName": "{{family}}",
                                 "details": [ { "kind": "email", "label": "", "value": "dora@{{family}}.example" } ] } },
                             { "id": "2", "account": "home", "card": { "title": "Emil {{family}}", "givenName": "Emil", "familyName": "{{family}}" } } ] }
                """);
            var shell = new MainViewModel();
            await shell.LoadAsync();
            try { await job(shell.People, book); }
            finally { Platform.DeviceContacts = null; }
            return true;   // a result, so that the session runs the UI thread until the job is done (the device is read off it)
        }, CancellationToken.None);

    [Fact]
    public Task TheDevicesContactsComeInThroughTheReviewSheet() => WithDevice("Lang", async (people, _) =>
    {
        await people.ImportDeviceCommand.ExecuteAsync(null);
        // The review sheet lists the device's cards before anything is saved.
        Assert.Equal(["Dora Lang", "Emil Lang"], people.Import.Rows.Select(r => r.Title));
        (people.Import.MarkPrivate, people.Import.ListName) = (false, "Club");
        await people.Import.ImportCommand.ExecuteAsync(null);
        // Counted rather than matched exactly, since the shared database may hold contacts from
        // other tests.
        Assert.Equal(2, people.Contacts.Count(c => c.Title is "Dora Lang" or "Emil Lang"));
    });

    [Fact]
    public Task PublishedCardsChangedOrDeletedOnTheDeviceWaitForADecision() => WithDevice("Roth", async (people, book) =>
    {
        await people.ImportDeviceCommand.ExecuteAsync(null);
        (people.Import.MarkPrivate, people.Import.ListName) = (false, "Club");
        await people.Import.ImportCommand.ExecuteAsync(null);
        await people.OpenPublishCommand.ExecuteAsync(null);
        // Publishing targets "book", the account declared with groups; awaiting Reading waits for
        // the sheet to finish with that choice.
        people.Publish.Account = people.Publish.Accounts.Single(a => a.Value == "book");
        await people.Publish.Reading;
        FileDeviceContacts.AccountCard Card(FileDeviceContacts.Book file, string title) =>
            file.Cards.Single(c => c.Account == "book" && c.Card.Title == title);
        var published = book.Read();
        string[] ids = [Card(published, "Dora Roth").Id, Card(published, "Emil Roth").Id];
        // The import's list name, "Club", appears on the device as a group whose members are both
        // published cards.
        Assert.All(ids, id => Assert.Contains(id, published.Groups.Single(g => g.Name == "Club").Members));

        // Dora's card gets a second address on the device, Emil's is deleted there.
        var dora = Card(published, "Dora Roth");
        dora.Card = dora.Card with { Details = [.. dora.Card.Details, new("email", "", "dora@work.example")] };
        published.Cards.Remove(Card(published, "Emil Roth"));
        book.Write(published);
        await people.Publish.PublishCommand.ExecuteAsync(null);
        // Exactly one card, the one changed on the device, is held for a decision, and Take adopts
        // the device's version here.
        await Assert.Single(people.Publish.Held).TakeCommand.ExecuteAsync(null);
        // Exactly one card, the one deleted on the device, waits as well, and DeleteHere removes
        // it from the app too.
        await Assert.Single(people.Publish.Deleted).DeleteHereCommand.ExecuteAsync(null);

        Assert.DoesNotContain(people.Contacts, c => c.Title == "Emil Roth");
        Assert.Equal("dora@work.example", Assert.Single(people.Contacts, c => c.Title == "Dora Roth").Details.Single().Value);
        // The device card keeps its original address followed by the added one.
        Assert.Equal(["dora@Roth.example", "dora@work.example"], Card(book.Read(), "Dora Roth").Card.Details.Select(d => d.Value));
    });

    [Fact]
    public Task ABirthdayPublishedToADeviceCalendarFollowsTheBirthday() => WithDevice("Berg", (people, _) => PlanTests.WithDeviceCalendars(new()
    {
        Calendars = [new("days", "Birthdays", "", Writable: true)],
    }, async file =>
    {
        // The birthday text is read as day.month.year, here 12 June 1990.
        await people.NewPersonCommand.ExecuteAsync(null);
        (people.Sheet.GivenName, people.Sheet.FamilyName, people.Sheet.BirthdayText) = ("Ida", "Berg", "12.6.1990");
        await people.Sheet.SaveCommand.ExecuteAsync(null);
        await people.OpenPublishCommand.ExecuteAsync(null);
        people.Publish.OccasionCalendar = people.Publish.OccasionCalendars.Single(c => c.Value == "days");
        await people.Publish.Reading;
        // Reading is awaited again after the alert is chosen, before the calendar file is
        // inspected.
        people.Publish.OccasionAlert = people.Publish.OccasionAlerts.Single(a => a.Value == 900);
        await people.Publish.Reading;
        // Start[4..] drops the year, so Distinct collapses each yearly event of the birthday into
        // one month-day and alert pair: a start of 2031-06-12 with alert 900 gives "-06-12/900".
        string[] Days() => [.. file.Read().Events.Where(e => e.Title.Contains("Ida Berg")).Select(e => e.Start[4..] + "/" + e.Alert).Distinct()];
        Assert.Equal(["-06-12/900"], Days());

        // A later birthday moves the events on the next pass.
        await people.EditCommand.ExecuteAsync(null);
        people.Sheet.BirthdayText = "20.6.1990";
        await people.Sheet.SaveCommand.ExecuteAsync(null);
        await people.Publish.Calendars.PublishAsync();
        // The whole set now equals the new date alone, so no event remains on the old date beside
        // the new ones.
        Assert.Equal(["-06-20/900"], Days());
    }));
}
