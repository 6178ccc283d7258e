using System.Globalization;
using Trail.Engine.Money;
using Trail.Engine.People;
using Trail.Engine.Travel;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.ViewModels;

namespace TrailApp.Services;

/// <summary>
/// Mirrors the app's data to the phone's own calendars and reminder lists. The phone's calendar is a view of the store, not a thing it owns.
///
/// A calendar someone else maintains is left alone; see <see cref="CanMirror"/>. Each pass leaves a result per calendar and per relay in <see cref="Results"/>.
/// </summary>
public sealed partial class CalendarPublisher
{
    private IDeviceCalendarWriter? _device;
    private IDeviceReminders? _reminders;

    public const string Off = "off";
    public const string NotHere = "notHere";
    public const string CalendarGone = "calendarGone";
    public const string FolderAway = "folderAway";
    public const string NotMirrored = "notMirrored";

    /// <summary>
    /// How far back the publish window reaches. A trip that began a month ago belongs on the device.
    /// </summary>
    public const int DaysBack = 30;

    /// <summary>
    /// How far ahead. Two years, because a booking is made far ahead of a trip.
    /// </summary>
    public const int DaysAhead = 730;

    public const string Trips = "trips";

    public const string Tasks = "tasks";

    public const string Shopping = "shopping";

    public const string Occasions = "occasions";
    private readonly Func<string> _today;
    private readonly SemaphoreSlim _one;
    private CancellationTokenSource? _running;

    /// <summary>
    /// 1 while a Soon pass is pending, 0 otherwise; changed only through Interlocked.
    /// </summary>
    private int _soon;

    public CalendarPublisher(IDeviceCalendarWriter? device = null, Func<string>? today = null, IDeviceReminders? reminders = null)
    {
        _device = device;
        _reminders = reminders;
        _today = today ?? (() => AppServices.Today);
        _one = new SemaphoreSlim(1, 1);
        Results = new Dictionary<string, PublishResult>();
    }

    public static CalendarPublisher Shared { get; } = new();

    /// <summary>
    /// An injected writer wins; otherwise the platform's calendars are used only if they can also
    /// write.
    /// </summary>
    private IDeviceCalendarWriter? Device => _device ?? Platform.DeviceCalendars as IDeviceCalendarWriter;

    /// <summary>
    /// What the task relay reaches. Its own interface, because a task is not an event and a provider can give one and not the other.
    /// </summary>
    private IDeviceReminders? Reminders => _reminders ?? Platform.DeviceReminders;

    /// <summary>
    /// Anywhere at all to publish to.
    /// </summary>
    public bool CanPublish => Device is not null || Reminders is not null;

    public PublishResult Last { get; private set; }

    /// <summary>
    /// The last pass's result for each calendar and relay.
    /// </summary>
    public IReadOnlyDictionary<string, PublishResult> Results { get; private set; }

    /// <summary>
    /// Fires after each publish pass.
    /// </summary>
    public event Action? Published;

    /// <summary>
    /// Fires when a walk ticked something off the shopping list.
    /// </summary>
    public event Action? ShoppingTicked;

    /// <summary>
    /// Fires when a walk ticked off a to-do that was ticked off on the device.
    /// </summary>
    public event Action? TasksTicked;

    public static (string From, string To) Range(string today)
    {
        DateOnly day = DateOnly.ParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Example: today 2025-03-10 gives 2025-02-08 to 2027-03-10. Both ends are days in
        // yyyy-MM-dd; a today in any other shape throws.
        return (Iso(day.AddDays(-DaysBack)), Iso(day.AddDays(DaysAhead)));
    }

    /// <summary>
    /// Only a calendar this device is meant to insist on: not a connected feed someone else maintains, and nothing of the business space.
    /// </summary>
    public static bool CanMirror(SpaceCalendar calendar) =>
        !calendar.IsConnected && calendar.Space != AppServices.Business;

    public async Task<PublishResult> PublishAsync(CancellationToken cancel = default)
    {
        // Only one pass at a time: the timer, Soon and direct callers all wait here, so two passes
        // never plan against the same device calendar at once.
        await _one.WaitAsync(cancel);
        try
        {
            Dictionary<string, PublishResult> results = await PublishUnderGateAsync(cancel);
            // Results is swapped for the new dictionary in one assignment, so a reader sees either
            // the whole last pass or the whole one before it.
            Results = results;
            // Nothing to report counts as off. The error is carried over only when no calendar or
            // relay ran, and it is the first one's, so a mix of ran and failed reports no error.
            Last = results.Count == 0
                ? Failure(Off)
                : new PublishResult(
                    results.Values.Sum(r => r.Added),
                    results.Values.Sum(r => r.Changed),
                    results.Values.Sum(r => r.Removed),
                    results.Values.Sum(r => r.Failed),
                    results.Values.All(r => !r.Ran) ? results.Values.First().Error : "");
            Published?.Invoke();

            return Last;
        }
        finally
        {
            _one.Release();
        }
    }

    /// <summary>
    /// Whether to walk a space's tasks at all: never for the business or processes spaces.
    /// </summary>
    public static bool CanPublishTasks(Workspace? space) => space != AppServices.Business && space != AppServices.Processes;

    public static string SpaceKey(Workspace space)
    {
        if (space == AppServices.Private)
        {
            return "private";
        }

        // Spaces other than private and family are keyed by the last folder name, with a trailing
        // separator trimmed first so the name is not empty.
        return space == AppServices.Family ? "family" : Path.GetFileName(space.Folder.TrimEnd(Path.DirectorySeparatorChar));
    }

    /// <summary>
    /// What goes in the reminder's note beside a shopping line: its package and its note, or empty when neither has anything.
    /// </summary>
    private static string ShoppingDetail(ShoppingLine line)
    {
        string[] parts =
        [
            line.Package is { } package ? ProductWords.Package(package) : "",
            line.Item.Note.Trim(),
        ];

        // Empty parts are dropped so no stray separator appears; with neither package nor note the
        // result is empty.
        return string.Join(" · ", parts.Where(s => s.Length > 0));
    }

    /// <summary>
    /// The title an occasion is published under, with the years when they are known.
    /// </summary>
    public static string OccasionTitle(Occasion o)
    {
        if (o.IsBirthday)
        {
            return o.Years is int years
                ? Loc.T("occasions.birthdayYears", o.Name, years)
                : Loc.T("occasions.birthday", o.Name);
        }

        // An occasion with no label of its own falls back to the generic date word.
        string label = o.Label.Length > 0 ? o.Label : Loc.T("people.date");

        return o.Years is int count
            ? Loc.T("occasions.dateYears", o.Name, label, count)
            : Loc.T("occasions.date", o.Name, label);
    }

    /// <summary>
    /// A sharable entry's title, with whatever a link was written as left out; a title that is nothing but links keeps them as plain text.
    /// </summary>
    private static string TitleOf(string text)
    {
        string? title = Formats.WithoutLinks(text);

        return string.IsNullOrEmpty(title) ? Formats.PlainLinks(text) : title;
    }

    private static PublishResult Apply(
        IDeviceCalendarWriter writer,
        string target,
        IReadOnlyList<PublishedEvent> wanted,
        string from,
        string to,
        Func<string, bool> mine)
    {
        DateTime start = DateTime.ParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The query runs to the start of the day after the last day, so events on the window's
        // final day are read back and compared too.
        DateTime end = DateTime.ParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1);
        IReadOnlyList<EventOnDevice>? here = writer.Published(target, start, end);
        // A null list means the target calendar can no longer be found, which is a different
        // result from an empty one.
        if (here is null)
        {
            return Failure(CalendarGone);
        }

        // One decision for what to add, change and remove, which is what makes a second publish on the same day do nothing.
        PublishPlan plan = TripPublish.Plan(wanted, here, from, to, mine);

        // A failed save or remove is counted and the walk goes on, so one bad event does not stop
        // the rest; the added, changed and removed counts are what the plan asked for, whether or
        // not they took.
        int failed = 0;
        foreach (PublishedEvent created in plan.Add)
        {
            // A null id asks the writer to create the event; a known id overwrites the one already
            // on the device.
            if (!writer.Save(target, null, created))
            {
                failed++;
            }
        }

        foreach (EventOnDevice moved in plan.Change)
        {
            if (!writer.Save(target, moved.Id, moved.Event))
            {
                failed++;
            }
        }

        foreach (string id in plan.Remove)
        {
            if (!writer.Remove(id))
            {
                failed++;
            }
        }

        return new PublishResult(plan.Add.Count, plan.Change.Count, plan.Remove.Count, failed, "");
    }

    private static PublishResult Failure(string why) => new(0, 0, 0, 0, why);

    /// <summary>
    /// A moment from now, for a change that came in the store: the last publish predates it, and only the next one will notice. Several may arrive back to back, and they share one pending pass.
    /// </summary>
    public void Soon()
    {
        if (!CanPublish)
        {
            return;
        }

        // One pending walk is enough whatever the number of callers.
        if (Interlocked.Exchange(ref _soon, 1) == 1)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            // The three seconds let a burst of arrivals fold into one pass.
            await Task.Delay(TimeSpan.FromSeconds(3));
            // The flag is cleared before the pass rather than after, so a change arriving while
            // this pass reads the store asks for another one instead of being lost.
            Interlocked.Exchange(ref _soon, 0);
            await RunAsync(CancellationToken.None);
        });
    }

    /// <summary>
    /// Called from sync; a report that applied anything asks for a publish <see cref="Soon"/>.
    /// </summary>
    public void Arrived(SyncReport report)
    {
        if (report.Applied > 0)
        {
            Soon();
        }
    }

    public void Start()
    {
        // Start is a one-time switch: a second call, or a call with nowhere to publish, does
        // nothing, and no shown code clears _running.
        if (_running is not null || !CanPublish)
        {
            return;
        }

        var running = new CancellationTokenSource();
        _running = running;

        _ = Task.Run(async () =>
        {
            // The first pass waits half a minute after start, then runs every fifteen minutes.
            // Cancelling the token ends the delay or the wait with OperationCanceledException.
            await Task.Delay(TimeSpan.FromSeconds(30), running.Token);
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(15));
            do
            {
                await RunAsync(running.Token);
            }
            while (await timer.WaitForNextTickAsync(running.Token));
        }, running.Token);
    }

    private async Task RunAsync(CancellationToken cancel)
    {
        try
        {
            await PublishAsync(cancel);
        }
        catch (OperationCanceledException)
        {
            // The app went away, or the store moved underneath the read. The next pass starts again.
        }
        catch (Exception exception)
        {
            // A pass that dies here must say why. This runs on a timer, outside every handler the app has: nothing else would have seen the exception at all.
            Problems.Log(exception);
        }
    }

    private static string Iso(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
