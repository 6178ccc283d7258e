using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Money;
using Trail.Engine.People;
using Trail.Engine.Plan;
using Trail.Engine.Travel;
using TrailApp.ViewModels;

namespace TrailApp.Services;

public sealed partial class CalendarPublisher
{
    /// <summary>
    /// One pass over everything the settings send to the device: the trips, each mirrored calendar, the
    /// occasions, the to-dos and the shopping lists. Each part is planned against what the device holds and
    /// leaves its own result, under its name or, for a mirrored calendar, under the calendar's Uid.
    /// Runs under the gate.
    /// </summary>
    private async Task<Dictionary<string, PublishResult>> PublishUnderGateAsync(CancellationToken cancel)
    {
        var results = new Dictionary<string, PublishResult>();
        var settings = AppSettings.Load();
        var today = _today();
        var (from, to) = Range(today);

        if (Device is { } writer)
        {
            var access = Platform.DeviceCalendars is not { } calendars || await calendars.RequestAccessAsync();
            async Task Events(string key, string target, Func<Task<(IReadOnlyList<PublishedEvent>, Func<string, bool>)>> wanted)
            {
                if (target.Length == 0) return;
                results[key] = !access ? Failure("noAccess") : await Guarded(async () =>
                {
                    var (events, mine) = await wanted();
                    return Apply(writer, target, events, from, to, mine);
                });
            }

            await Events(Trips, settings.TripsDeviceCalendar, async () =>
            {
                await using var db = AppServices.SpaceOf(Module.Trips).OpenDb();
                var trips = await db.TripsAsync(today, cancel);
                return (TripPublish.WithAlert(TripPublish.Events(trips, from, to, today), settings.TripsAlert), TripPublish.IsTripKey);
            });

            foreach (var space in AppServices.Spaces)
            {
                IReadOnlyList<StoredCalendar> stored;
                IReadOnlyList<CalendarConnection> connections;
                try
                {
                    await using var db = space.OpenDb();
                    stored = await db.CalendarsAsync(cancel);
                    connections = await db.ConnectionsAsync(cancel);
                }
                catch (Exception e) when (Problems.FolderAway(e)) { continue; }
                foreach (var calendar in stored)
                {
                    var id = calendar.Uid.ToString();
                    if (!settings.CalendarTargets.TryGetValue(id, out var target)) continue;
                    var shown = new SpaceCalendar(calendar, space, SpaceKey(space), false)
                        { Connection = connections.FirstOrDefault(c => c.Calendar == calendar.Uid) };
                    if (!CanMirror(shown)) { results[id] = Failure(NotMirrored); continue; }
                    await Events(id, target, async () =>
                    {
                        await using var db = space.OpenDb();
                        var rows = await db.PeriodEntries.AsNoTracking()
                            .Where(e => e.Day != null && string.Compare(e.Day, from) >= 0 && string.Compare(e.Day, to) <= 0)
                            .ToListAsync(cancel);
                        var entries = rows.Select(r => r.ToEntry())
                            .Where(e => Calendars.Of(stored, e.Kind, e.Calendar)?.Uid == calendar.Uid);
                        return (TripPublish.WithAlert(EntryPublish.Events(entries, calendar.Uid, from, to),
                            settings.CalendarAlerts.TryGetValue(id, out var alert) ? alert : null), key => EntryPublish.Owns(calendar.Uid, key));
                    });
                }
            }

            await Events(Occasions, settings.OccasionsDeviceCalendar, async () =>
            {
                await using var db = AppServices.SpaceOf(Module.People).OpenDb();
                var contacts = await db.ContactsAsync(cancel);
                return (Trail.Engine.People.Occasions.Events(Trail.Engine.People.Occasions.Between(contacts, from, to), OccasionTitle, settings.OccasionsAlert),
                    key => Trail.Engine.People.Occasions.ContactOf(key) is not null);
            });
        }

        if (Reminders is { } reminders)
        {
            var tasksOn = settings.TasksReminderList.Length > 0 || settings.TaskListsBySpace.Count > 0 || settings.TaskListsLeft.Count > 0;
            var shoppingOn = settings.ShoppingReminderLists.Count > 0 || settings.ShoppingListsLeft.Count > 0;
            var access = (tasksOn || shoppingOn) && await reminders.RequestAccessAsync();
            if (tasksOn) results[Tasks] = access ? await Guarded(() => PublishTasksAsync(reminders, settings, cancel)) : Failure("noReminderAccess");
            if (shoppingOn) results[Shopping] = access ? await Guarded(() => PublishShoppingAsync(reminders, settings, cancel)) : Failure("noReminderAccess");
        }

        return results;
    }

    /// <summary>
    /// The open to-dos of every space that publishes them, each in its space's list or else the shared one,
    /// after what was ticked off there is ticked off here; a list a space has left is emptied of them and forgotten.
    /// </summary>
    private async Task<PublishResult> PublishTasksAsync(IDeviceReminders reminders, AppSettings settings, CancellationToken cancel)
    {
        var wanted = new Dictionary<string, List<PublishedReminder>>(StringComparer.Ordinal);
        foreach (var space in AppServices.Spaces.Where(CanPublishTasks))
        {
            var list = space == AppServices.Private ? "" : settings.TaskListsBySpace.GetValueOrDefault(SpaceKey(space)) ?? "";
            if (list.Length == 0) list = settings.TasksReminderList;
            if (list.Length == 0) continue;
            await using var db = space.OpenDb();
            var tasks = await db.TasksAsync(cancel);
            var done = reminders.Published(list, TaskPublish.Scheme)?.Where(r => r.Completed).Select(r => r.Reminder.Key).ToHashSet() ?? [];
            if (tasks.Where(t => t.IsOpen && done.Contains(TaskPublish.Key(t.Uid))).ToList() is { Count: > 0 } ticked
                && space.WriterFor(db) is { } writer)
            {
                foreach (var task in ticked) await TaskTicking.DoneAsync(db, writer, task, _today());
                tasks = await db.TasksAsync(cancel);
                TasksTicked?.Invoke();
            }
            if (!wanted.TryGetValue(list, out var into)) wanted[list] = into = [];
            into.AddRange(TaskPublish.Reminders(tasks, TitleOf));
        }
        var left = settings.TaskListsLeft.Where(l => !wanted.ContainsKey(l)).Distinct().ToList();
        var result = Failure("");
        foreach (var (list, items) in wanted) result = Sum(result, ApplyReminders(reminders, list, items, TaskPublish.Scheme));
        foreach (var list in left) result = Sum(result, ApplyReminders(reminders, list, [], TaskPublish.Scheme));
        // A left list is forgotten once it was emptied, or once it is gone from the device.
        AppSettings.Update(s => s.TaskListsLeft.RemoveAll(left.Contains));
        return result;
    }

    /// <summary>
    /// The shopping lists sent to reminder lists: what was ticked off there is first ticked off here, then
    /// each device list holds the open items of the lists sent to it; a list left behind is emptied.
    /// </summary>
    private async Task<PublishResult> PublishShoppingAsync(IDeviceReminders reminders, AppSettings settings, CancellationToken cancel)
    {
        var space = AppServices.SpaceOf(Module.Shopping);
        await using var db = space.OpenDb();
        var stored = await db.ShoppingListsAsync(cancel);
        var products = await db.ProductsAsync(cancel);
        var result = Failure("");
        var ticked = 0;
        foreach (var target in settings.ShoppingReminderLists.GroupBy(p => p.Value, p => p.Key, StringComparer.Ordinal))
        {
            var lines = stored.Lists.Where(l => target.Contains(l.Id.ToString("N")))
                .SelectMany(l => ShoppingLists.Lines(l, stored.Items, products.Products, products.Offers)).ToList();
            if (reminders.Published(target.Key, ShoppingPublish.Scheme) is { } there
                && ShoppingPublish.TickedThere(lines, there) is { Count: > 0 } done
                && space.WriterFor(db) is { } writer)
            {
                foreach (var item in done)
                    await writer.EditAsync("shoppingItem", item.Id, ShoppingListStore.ItemValues(item with { Done = true }), cancel);
                ticked += done.Count;
                var now = done.Select(i => i.Id).ToHashSet();
                lines = [.. lines.Select(l => now.Contains(l.Item.Id) ? l with { Item = l.Item with { Done = true } } : l)];
            }
            result = Sum(result, ApplyReminders(reminders, target.Key,
                ShoppingPublish.Reminders(lines, ShoppingDetail), ShoppingPublish.Scheme));
        }
        var left = settings.ShoppingListsLeft.Where(l => !settings.ShoppingReminderLists.ContainsValue(l)).Distinct().ToList();
        foreach (var list in left) result = Sum(result, ApplyReminders(reminders, list, [], ShoppingPublish.Scheme));
        AppSettings.Update(s => s.ShoppingListsLeft.RemoveAll(left.Contains));
        if (ticked > 0) ShoppingTicked?.Invoke();
        return result;
    }

    /// <summary>The reminders of one scheme in one device list brought in line with the wanted ones.</summary>
    private static PublishResult ApplyReminders(IDeviceReminders device, string list,
        IReadOnlyList<PublishedReminder> wanted, string scheme)
    {
        // A null list means the device list is gone, as with a calendar.
        if (device.Published(list, scheme) is not { } there) return Failure(CalendarGone);
        var plan = TaskPublish.Plan(wanted, there);
        var failed = 0;
        foreach (var reminder in plan.Add)
            if (!device.Save(list, null!, reminder)) failed++;
        foreach (var moved in plan.Change)
            if (!device.Save(list, moved.Id, moved.Reminder)) failed++;
        foreach (var id in plan.Remove)
            if (!device.Remove(id)) failed++;
        return new PublishResult(plan.Add.Count, plan.Change.Count, plan.Remove.Count, failed, "");
    }

    /// <summary>Two parts' results as one; the error of the first that did not run is kept.</summary>
    private static PublishResult Sum(PublishResult a, PublishResult b) => new(a.Added + b.Added, a.Changed + b.Changed,
        a.Removed + b.Removed, a.Failed + b.Failed, a.Error.Length > 0 ? a.Error : b.Error);

    /// <summary>A part whose folder is away says so instead of ending the pass.</summary>
    private static async Task<PublishResult> Guarded(Func<Task<PublishResult>> part)
    {
        try { return await part(); }
        catch (Exception e) when (Problems.FolderAway(e)) { return Failure(FolderAway); }
    }
}
