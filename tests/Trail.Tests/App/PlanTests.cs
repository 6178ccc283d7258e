/*
 * Drives the Plan page's calendars. In a shown main window, removing a calendar asks first and the
 * answer decides, and only buttons the window shows may be pressed. With device calendars held in
 * a JSON file through WithDeviceCalendars, one test reads a device calendar's timed and all-day
 * events into the plan. Another mirrors a plan calendar's entry to a writable device calendar and
 * publishes it again with an alert. Iso builds dates relative to DateTime.Today, and PeopleTests
 * reuses WithDeviceCalendars.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Trail.Tests.Cli;
using TrailApp.Desktop;
using TrailApp.Services;
using TrailApp.ViewModels;
using TrailApp.Views;
using Xunit;

namespace Trail.Tests.App;

/// <summary>The Plan page's calendars panel, pressed as a user would.</summary>
[Collection(AppHome.Name)]
public sealed class PlanTests
{
    [Fact]
    public async Task RemovingACalendarAsksAndTheAnswerDecides()
    {
        var session = WindowTests.Session;
        await await session.Dispatch(async () =>
        {
            var shell = new MainViewModel();
            // A real window is shown so that a visual tree exists and the test can find the
            // buttons on screen.
            var window = new MainWindow { DataContext = shell };
            window.Show();
            await shell.LoadAsync();
            shell.NavigateCommand.Execute(Module.Plan);
            var calendars = shell.Plan.Calendars;
            await shell.Plan.ManageCalendarsCommand.ExecuteAsync(null);
            calendars.NewName = "Leaving soon";
            await calendars.AddCommand.ExecuteAsync(null);
            var row = calendars.Rows.Single(r => r.Name == "Leaving soon");

            // Only what the page shows can be pressed.
            async Task Press(IRelayCommand command)
            {
                // Queued UI jobs and layout run first so the visual tree matches the view models'
                // current state.
                Dispatcher.UIThread.RunJobs();
                window.UpdateLayout();
                // Single fails the test unless exactly one visible button carries this command
                // with this row as its parameter. The command is then run directly rather than
                // clicked.
                var button = window.GetVisualDescendants().OfType<Button>()
                    .Single(b => b.Command == command && b.CommandParameter == row && b.IsEffectivelyVisible);
                if (command is IAsyncRelayCommand later) await later.ExecuteAsync(row);
                else command.Execute(row);
            }

            await Press(calendars.RemoveCommand);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            // The confirmation text is the row's RemoveText, which names the calendar, and it must
            // be visible in the window.
            Assert.Contains(window.GetVisualDescendants().OfType<TextBlock>(),
                t => t.Text == row.RemoveText && t.IsEffectivelyVisible && t.Text.Contains("Leaving soon"));
            await Press(calendars.CancelRemoveCommand);
            Assert.Contains(calendars.Rows, r => r.Name == "Leaving soon");

            await Press(calendars.RemoveCommand);
            await Press(calendars.ConfirmRemoveCommand);
            // The rows are read again so the check sees what was stored, not only the panel's
            // in-memory list.
            await calendars.OpenAsync();
            Assert.DoesNotContain(calendars.Rows, r => r.Name == "Leaving soon");
        }, CancellationToken.None);
    }

    /// <summary>The device's calendars as the desktop program sets them, holding what the test writes there.</summary>
    internal static async Task WithDeviceCalendars(CalendarsFile holds, Func<DeviceFile<CalendarsFile>, Task> job)
    {
        var file = new DeviceFile<CalendarsFile>("calendars.json");
        // The file is written before the platform hook is set, so the first read already sees the
        // test's calendars.
        file.Write(holds);
        Platform.DeviceCalendars = new FileDeviceCalendars();
        try { await job(file); }
        finally { Platform.DeviceCalendars = null; }
    }

    /// <summary>
    /// A day counted from the machine's today, in yyyy-MM-dd form: Iso(1) is tomorrow's date.
    /// </summary>
    private static string Iso(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");

    [Fact]
    public Task ADeviceCalendarIsReadIntoThePlanOnItsDays() => WithDeviceCalendars(new()
    {
        Calendars = [new("family", "Family", "iCloud")],
        Events =
        [
            new() { Id = "a", Calendar = "family", Title = "Dentist", Start = Iso(1) + "T10:00", End = Iso(1) + "T11:00" },
            new() { Id = "b", Calendar = "family", Title = "School fair", Start = Iso(3), End = Iso(4), AllDay = true },
        ],
    }, async _ =>
    {
        var plan = new PlanViewModel();
        await plan.Calendars.OpenAsync();
        plan.Calendars.NewName = "Read from the device";
        await plan.Calendars.AddCommand.ExecuteAsync(null);
        var row = plan.Calendars.Rows.Single(r => r.Name == "Read from the device");
        await plan.Calendars.StartConnectDeviceCommand.ExecuteAsync(row);
        // The device holds a single calendar, "family", and it is offered as the choice.
        Assert.Equal("family", row.DeviceChoice?.Id);
        await plan.Calendars.ConnectDeviceCommand.ExecuteAsync(row);

        // The timed event is looked for on day 1, and the all-day event on its start day, day 3.
        foreach (var (day, text) in new[] { (Iso(1), "Dentist"), (Iso(3), "School fair") })
        {
            await plan.GoToAsync(day);
            Assert.Contains(plan.Schedule, e => e.Entry.Text == text);
        }
    });

    [Fact]
    public Task APlanCalendarMirroredToTheDeviceLeavesItsEntriesThere() => WithDeviceCalendars(new()
    {
        Calendars = [new("home", "Home", "", Writable: true)],
    }, async file =>
    {
        var plan = new PlanViewModel();
        await plan.Calendars.OpenAsync();
        plan.Calendars.NewName = "Mirrored";
        await plan.Calendars.AddCommand.ExecuteAsync(null);
        await plan.Editor.OpenNewAsync(Iso(2));
        plan.Editor.Calendar = plan.Editor.Calendars.Single(c => c.Calendar.Name == "Mirrored");
        (plan.Editor.Text, plan.Editor.Start, plan.Editor.End) = ("Plumber", "14:00", "15:00");
        await plan.Editor.SaveCommand.ExecuteAsync(null);

        var row = plan.Calendars.Rows.Single(r => r.Name == "Mirrored");
        await plan.Calendars.StartMirrorCommand.ExecuteAsync(row);
        await plan.Calendars.SaveMirrorCommand.ExecuteAsync(row);
        // Saving the mirror writes the entry as one device event, with its date and times joined
        // as yyyy-MM-ddTHH:mm.
        var mirrored = Assert.Single(file.Read().Events);
        Assert.Equal(("home", "Plumber", Iso(2) + "T14:00", Iso(2) + "T15:00"),
            (mirrored.Calendar, mirrored.Title, mirrored.Start, mirrored.End));

        row.Alert = row.Alerts.Single(a => a.Minutes == 15);
        await plan.Calendars.PublishNowCommand.ExecuteAsync(null);
        // Publishing again updates the same event instead of adding a second one, and the event
        // now carries a 15-minute alert.
        Assert.Equal(15, Assert.Single(file.Read().Events).Alert);
    });
}
