using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using Trail.Tests.Cli;
using TrailApp.Services;
using TrailApp.ViewModels;
using Xunit;

namespace Trail.Tests.App;

/// <summary>The People page: a contact made in its sheet, a vCard brought in, their lists and birthdays; contacts alone kept over a restart.</summary>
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
            await people.NewPersonCommand.ExecuteAsync(null);
            (people.Sheet.GivenName, people.Sheet.FamilyName, people.Sheet.BirthdayText) = ("Anna", "Weber", "1992" + today[4..]);
            people.Sheet.Lists.Single(l => l.Title == "Family").IsOn = true;
            await people.Sheet.SaveCommand.ExecuteAsync(null);
            await people.Import.ReviewAsync("friends.vcf",
                $"BEGIN:VCARD\r\nVERSION:3.0\r\nFN:Ben Keller\r\nN:Keller;Ben;;;\r\nBDAY:--{today[5..]}\r\nEND:VCARD\r\n");
            people.Import.ListName = "Friends";
            await people.Import.ImportCommand.ExecuteAsync(null);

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
                var restarted = new MainViewModel();
                await restarted.LoadAsync();
                Assert.Contains(restarted.People.Contacts, c => c.Title == "Rosa Alone");
            }, CancellationToken.None);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            File.Move(AppServices.DatabaseFile + ".aside", AppServices.DatabaseFile, overwrite: true);
        }
    }
}
