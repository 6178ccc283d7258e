/*
 * Tests that to-dos and a shopping list go out to a reminders list kept in a JSON file, and that a
 * tick made there comes back into the app's data. OnDevice writes one list to the file and
 * installs the file-backed reminders only for the length of a job. Tick plays the user by
 * rewriting the file with one reminder completed. Each test publishes, ticks, publishes again and
 * then checks both the file and the app.
 */
using System.Text.Json;
using Trail.Data;
using Trail.Engine.Money;
using Trail.Tests.Cli;
using TrailApp.Desktop;
using TrailApp.Services;
using TrailApp.ViewModels;
using Xunit;

namespace Trail.Tests.App;

/// <summary>To-dos and a shopping list kept in the device's reminders, through the desktop program's stand-in.</summary>
[Collection(AppHome.Name)]
public sealed class RemindersTests
{
    /// <summary>
    /// Both helpers read and write the whole kept state through this one file.
    /// </summary>
    private static readonly DeviceFile<FileDeviceReminders.Kept> Device = new("reminders.json");

    /// <summary>The user gives the device one list, as the desktop program's stand-in; a pass runs after the job.</summary>
    private static async Task OnDevice(string list, Func<Task> job)
    {
        // The list's id and title are both the given name, so a test can later pick the list by
        // its Id.
        Device.Write(new() { Lists = [new(list, list, "")] });
        // The finally block clears the reminders again, so other tests in the collection run
        // without a device.
        Platform.DeviceReminders = new FileDeviceReminders();
        try { await job(); }
        finally { Platform.DeviceReminders = null; }
    }

    /// <summary>The user ticks a reminder off on the device.</summary>
    private static void Tick(string title)
    {
        var kept = Device.Read();
        // Every reminder with that title is marked completed, and all the others are copied
        // unchanged.
        kept.Reminders = [.. kept.Reminders.Select(r => r.Title == title ? r with { Completed = true } : r)];
        Device.Write(kept);
    }

    [Fact]
    public Task ToDosGoToAReminderListAndATickThereTicksTheToDo() => OnDevice("Todo", async () =>
    {
        // The task is written straight through the data writer, before any calendar view model
        // exists.
        await using (var db = AppServices.OpenDb())
            await AppServices.WriterFor(db)!.AddAsync("task", new Dictionary<string, JsonElement> { ["text"] = JsonSerializer.SerializeToElement("Call the plumber") });
        var calendars = new CalendarsViewModel(() => Task.CompletedTask);
        // Starting and then saving the tasks binds them to the device list, and only after the
        // save does the reminder appear in the file.
        await calendars.StartTasksCommand.ExecuteAsync(null);
        await calendars.SaveTasksCommand.ExecuteAsync(null);
        Assert.Contains(Device.Read().Reminders, r => r.List == "Todo" && r.Title == "Call the plumber");

        Tick("Call the plumber");
        // The publish picks up the tick, closes the task and takes the reminder off the device,
        // which the next three lines check.
        await calendars.PublishNowCommand.ExecuteAsync(null);
        calendars.StopTasksCommand.Execute(null);
        await using var read = AppServices.OpenDb();
        Assert.False((await read.TasksAsync()).Single(t => t.Text == "Call the plumber").IsOpen);
        Assert.DoesNotContain(Device.Read().Reminders, r => r.Title == "Call the plumber");
    });

    [Fact]
    public Task AShoppingListKeptInAReminderListIsTickedFromIt() => OnDevice("Errands", async () =>
    {
        var lists = new ShoppingListsViewModel();
        // The view model loads with no stored products and CHF as its currency.
        await lists.LoadAsync(StoredProducts.Empty, [], "CHF", true);
        lists.NewListCommand.Execute(null);
        lists.EditTitle = "Weekly";
        await lists.SaveListCommand.ExecuteAsync(null);
        foreach (var item in new[] { "Milk", "Bread", "Apples" })
        {
            lists.NewItemText = item;
            await lists.AddItemCommand.ExecuteAsync(null);
        }
        // Choosing the Errands list is what sends the three items there on the next publish.
        lists.ReminderChoice = lists.ReminderChoices.Single(c => c.Id == "Errands");
        await lists.Publisher.PublishAsync();
        // Each item becomes one reminder: Milk, Bread and Apples give three.
        Assert.Equal(3, Device.Read().Reminders.Count(r => r.List == "Errands"));

        var ticked = false;
        // The handler is attached before the tick, so the publish that reads the tick is caught.
        lists.Publisher.ShoppingTicked += () => ticked = true;
        Tick("Bread");
        await lists.Publisher.PublishAsync();
        // The ticked item leaves the device, so three reminders become two.
        Assert.Equal(2, Device.Read().Reminders.Count(r => r.List == "Errands"));
        // Lines shows Bread as done only after the reload, and the event has fired by then.
        await lists.ReloadAsync();
        Assert.True(ticked);
        Assert.Equal(["Bread"], lists.Lines.Where(l => l.Done).Select(l => l.Title));
        // After the checks, the choice is set back to the first entry and published once more.
        lists.ReminderChoice = lists.ReminderChoices[0];
        await lists.Publisher.PublishAsync();
    });
}
