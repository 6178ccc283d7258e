using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Calendar;
using System.Text.Json;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

public partial class CalendarsViewModel : ViewModelBase
{
    private readonly System.Func<Task> changed;

    public CalendarsViewModel(System.Func<Task> changed)
    {
        this.changed = changed;
        Colors = [.. Calendars.Colors.Select(c => new CalendarColorChoice(c, ColorLabel(c)))];
        Rows = [];
        Spaces = [];
        Publisher = CalendarPublisher.Shared;
        PublishChoices = [];
        Alerts = AlertChoice.List();
        TaskChoices = [];
        TaskSpaces = [];
        Reader = CalendarReader.Shared;
    }

    /// <summary>The colors a calendar can wear.</summary>
    public IReadOnlyList<CalendarColorChoice> Colors { get; }

    private static string ColorLabel(string color) => color switch
    {
        "cyan" => Loc.T("calendars.color.cyan"), "blue" => Loc.T("calendars.color.blue"),
        "violet" => Loc.T("calendars.color.violet"), "green" => Loc.T("calendars.color.green"),
        "orange" => Loc.T("calendars.color.orange"), "red" => Loc.T("calendars.color.red"),
        "pink" => Loc.T("calendars.color.pink"), _ => Loc.T("calendars.color.grey"),
    };

    public ObservableCollection<CalendarRow> Rows { get; }
    public ObservableCollection<SpaceChoice> Spaces { get; }

    [ObservableProperty] private bool isOpen;
    [ObservableProperty] private string newName = "";
    [ObservableProperty] private CalendarColorChoice? newColor;
    [ObservableProperty] private SpaceChoice? newSpace;
    [ObservableProperty] private string message = "";

    public bool HasRows => Rows.Count > 0;

    /// <summary>Whether Trips is being shown at all.</summary>
    public bool HasTrips => ShownModules.IsShown(Module.Trips);

    /// <summary>The calendar's colour, for showing it as a swatch of its colour.</summary>
    public string TripsColor => CalendarReads.TripsCalendar(false).Color;

    [ObservableProperty] private bool showsTrips = true;

    /// <summary>Publishes Trips' calendars to the device, so the user's calendar app reads them.</summary>
    public CalendarPublisher Publisher { get; set; }

    private IDeviceCalendarWriter? calendarWriter;
    public IDeviceCalendarWriter? CalendarWriter
    {
        // A writer set explicitly takes precedence; otherwise the platform's device calendars are
        // used, and only when they can also write.
        get => calendarWriter ?? Platform.DeviceCalendars as IDeviceCalendarWriter;
        set => calendarWriter = value;
    }

    /// <summary>Whether there is anything to publish to, without asking for access.</summary>
    public bool CanPublishTrips => HasTrips && CalendarWriter is not null;

    /// <summary>The calendars to choose from, and the choice itself.</summary>
    public ObservableCollection<DeviceCalendar> PublishChoices { get; }

    [ObservableProperty] private DeviceCalendar? publishChoice;
    [ObservableProperty] private bool isChoosingPublish;

    /// <summary>
    /// The calendar Trips is published to, by name; empty when it is not.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPublishing), nameof(CanStartPublish), nameof(PublishToText))]
    private string publishTo = "";

    /// <summary>"Publishes to: x", for the words to read as one.</summary>
    public string PublishToText => Loc.T("calendars.publishTo", PublishTo);

    /// <summary>Whether Trips is being published right now.</summary>
    public bool IsPublishing => PublishTo.Length > 0;

    /// <summary>Whether publishing can be started at all.</summary>
    public bool CanStartPublish => CanPublishTrips && !IsPublishing;

    [ObservableProperty] private string publishStatus = "";

    /// <summary>The when-to-be-told choices, offered once each.</summary>
    public IReadOnlyList<AlertChoice> Alerts { get; }

    /// <summary>How early of its own Trips announces a trip.</summary>
    [ObservableProperty] private AlertChoice? tripsAlert;

    private bool loadingAlerts;
    partial void OnTripsAlertChanged(AlertChoice? value)
    {
        if (loadingAlerts || value is null) return;
        AppSettings.Update(s => s.TripsAlert = value.Minutes);
        // The task is not awaited, so the setter returns at once; RepublishAsync logs its own
        // failures, so none of them escape it.
        RepublishAsync();
    }

    /// <summary>A calendar's chosen alert changed: remember it, and send the events again.</summary>
    private void CalendarAlertPicked(CalendarRow row)
    {
        if (row.Alert is not { } chosen) return;
        var id = row.Calendar.Uid.ToString();
        AppSettings.Update(s =>
        {
            // A choice with no minutes removes the calendar's entry entirely, so the calendar
            // falls back to having no stored alert rather than storing a null.
            if (chosen.Minutes is { } minutes) s.CalendarAlerts[id] = minutes;
            else s.CalendarAlerts.Remove(id);
        });
        RepublishAsync();
    }

    /// <summary>
    /// This catches and logs every failure, because its callers start it without awaiting it, and
    /// an unobserved exception would otherwise go unseen.
    /// </summary>
    private async Task RepublishAsync()
    {
        try { await PublishNowAsync(); }
        catch (Exception bad) { Problems.Log(bad); }
    }

    private IDeviceReminders? reminders;

    /// <summary>The device's reminder lists, for publishing to-dos to.</summary>
    /// <remarks>
    /// The platform's reminders, unless a test of their own says otherwise.
    /// </remarks>
    public IDeviceReminders? Reminders
    {
        // A list set here takes precedence over the platform's reminders.
        get => reminders ?? Platform.DeviceReminders;
        set => reminders = value;
    }

    /// <summary>Whether there are reminder lists to put to-dos on; there are not where no account gives access.</summary>
    public bool CanPublishTasks => Reminders is not null;

    /// <summary>The lists to choose from, and the choice itself.</summary>
    public ObservableCollection<DeviceCalendar> TaskChoices { get; }

    [ObservableProperty] private DeviceCalendar? taskChoice;
    [ObservableProperty] private bool isChoosingTasks;

    /// <summary>
    /// The reminder list takes the to-dos of every space, by name; empty when none does.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsPublishingTasks), nameof(CanStartTasks), nameof(TasksToText), nameof(HasTaskSpaces))]
    private string tasksTo = "";

    /// <summary>"Publishes to: x", for the words to read as one.</summary>
    public string TasksToText => Loc.T("calendars.publishTo", TasksTo);

    /// <summary>Whether to-dos are being published right now.</summary>
    public bool IsPublishingTasks => TasksTo.Length > 0;

    /// <summary>Whether publishing to-dos can be started at all.</summary>
    public bool CanStartTasks => CanPublishTasks && !IsPublishingTasks;

    [ObservableProperty] private string tasksStatus = "";

    /// <summary>Which of the spaces' to-dos go to the reminder list, each its own choice.</summary>
    public ObservableCollection<TaskSpaceRow> TaskSpaces { get; }

    /// <summary>The per-space lists show only while to-dos are published and there are spaces to list.</summary>
    public bool HasTaskSpaces => IsPublishingTasks && TaskSpaces.Count > 0;

    private void LoadTaskSpaces()
    {
        TaskSpaces.Clear();
        var settings = AppSettings.Load();
        // Per-space rows exist only while a reminder list is chosen; stopping to-dos clears them.
        if (settings.TasksReminderList.Length > 0 && Reminders is { } reminders)
        {
            var lists = reminders.Lists()
                .OrderBy(c => c.Account, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
            // The first choice has an empty id and stands for using the same list as the rest of
            // the to-dos; every real list follows it in sorted order.
            List<ReminderListChoice> choices =
                [new("", Loc.T("calendars.tasksSameList")), .. lists.Select(l => new ReminderListChoice(l.Id, Named(l)))];
            // The private space is left out of the per-space lists, and so is every space the
            // publisher says cannot publish to-dos.
            var spaces = AppServices.Spaces.Where(CalendarPublisher.CanPublishTasks).Where(s => s != AppServices.Private);
            foreach (var space in spaces)
            {
                var key = CalendarPublisher.SpaceKey(space);
                TaskSpaceRow row = new(key, CalendarReads.SpaceName(space), choices, PublishNowAsync);
                // A space with no stored list starts on the empty id, that is, the shared list.
                row.Show(settings.TaskListsBySpace.TryGetValue(key, out var list) ? list : "");
                TaskSpaces.Add(row);
            }
        }
        // HasTaskSpaces depends on the collection's count, which the generated property
        // notifications do not cover, so it is raised here by hand.
        OnPropertyChanged(nameof(HasTaskSpaces));
    }

    /// <summary>Starts publishing the to-dos: asks for a reminder list and shows the choice.</summary>
    [RelayCommand]
    private async Task StartTasksAsync()
    {
        if (Reminders is not { } reminders) return;
        TasksStatus = "";
        if (!await reminders.RequestAccessAsync())
        {
            TasksStatus = Loc.T("calendars.why.noReminderAccess");
            return;
        }
        var lists = reminders.Lists()
            .OrderBy(c => c.Account, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
        if (lists.Count == 0)
        {
            TasksStatus = Loc.T("calendars.why.noReminderLists");
            return;
        }
        TaskChoices.Clear();
        foreach (var c in lists) TaskChoices.Add(c);
        // The list is known to be non-empty here, so the first item is always there to preselect.
        TaskChoice = TaskChoices[0];
        IsChoosingTasks = true;
    }

    [RelayCommand]
    private void CancelTasks() => IsChoosingTasks = false;

    /// <summary>The reminder list is remembered under settings, from which every publish reads it.</summary>
    [RelayCommand]
    private async Task SaveTasksAsync()
    {
        if (TaskChoice is not { } chosen) return;
        AppSettings.Update(settings => settings.TasksReminderList = chosen.Id);
        IsChoosingTasks = false;
        TasksTo = Named(chosen);
        LoadTaskSpaces();
        await PublishNowAsync();
    }

    /// <summary>Stops publishing the to-dos.</summary>
    [RelayCommand]
    private void StopTasks()
    {
        AppSettings.Update(settings => settings.TasksReminderList = "");
        TasksTo = "";
        TasksStatus = "";
        LoadTaskSpaces();
    }

    /// <summary>Starts publishing: asks for a calendar that can be written to, and shows the choice.</summary>
    [RelayCommand]
    private async Task StartPublishAsync()
    {
        if (!CanPublishTrips) return;
        PublishStatus = "";
        var (calendars, status) = await WritableAsync();
        if (calendars is null) { PublishStatus = status; return; }
        PublishChoices.Clear();
        foreach (var c in calendars) PublishChoices.Add(c);
        // WritableAsync returns null rather than an empty list, so there is at least one choice
        // here.
        PublishChoice = PublishChoices[0];
        IsChoosingPublish = true;
    }

    [RelayCommand]
    private void CancelPublish() => IsChoosingPublish = false;

    /// <summary>
    /// The calendar is remembered under settings, from which every publish reads it.
    /// Publishing then begins at once, rather than waiting for the next change in Trips.
    /// </summary>
    [RelayCommand]
    private async Task SavePublishAsync()
    {
        if (PublishChoice is not { } chosen) return;
        AppSettings.Update(s => s.TripsDeviceCalendar = chosen.Id);
        IsChoosingPublish = false;
        PublishTo = Named(chosen);
        await PublishNowAsync();
    }

    /// <summary>Sends Trips afresh, and shows what that did.</summary>
    [RelayCommand]
    private async Task PublishNowAsync()
    {
        await Publisher.PublishAsync();
        ShowResults();
    }

    /// <summary>Shows the result of the publish that just ran, calendar by calendar.</summary>
    private void ShowResults()
    {
        var results = Publisher.Results;
        var settings = AppSettings.Load();
        // A status is shown only when publishing is still switched on in settings, so a result
        // left over from before a stop is not shown.
        PublishStatus = settings.TripsDeviceCalendar.Length > 0 && results.TryGetValue("trips", out var trips)
            ? StatusOf(trips) : "";
        TasksStatus = settings.TasksReminderList.Length > 0 && results.TryGetValue("tasks", out var tasks)
            ? tasks.Error == "calendarGone" ? Loc.T("calendars.tasksGone") : StatusOf(tasks) : "";
        foreach (var row in Rows)
        {
            var id = row.Calendar.Uid.ToString();
            // Only rows with a saved mirror target get a status; the results are keyed by the
            // calendar Uid as a string.
            row.MirrorStatus = settings.CalendarTargets.ContainsKey(id) && results.TryGetValue(id, out var result)
                ? StatusOf(result) : "";
        }
    }

    /// <summary>The calendars that can be written to, once access is confirmed.</summary>
    private async Task<(IReadOnlyList<DeviceCalendar>? Calendars, string Status)> WritableAsync()
    {
        // An empty status means there is nothing to publish to, and nothing is said about it.
        if (CalendarWriter is not { } writer) return (null, "");
        // Access is asked through DeviceCalendars only when one exists; otherwise the writer's
        // calendars are listed without asking.
        if (DeviceCalendars is { } calendars && !await calendars.RequestAccessAsync())
            return (null, Loc.T("calendars.why.noAccess"));
        var list = writer.WritableCalendars()
            .OrderBy(c => c.Account, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
        return list.Count == 0
            ? (null, Loc.T("calendars.why.noWritableCalendars"))
            : (list, "");
    }

    // A calendar's own mirror in the device calendar: asking which, showing the choice, saving it.

    [RelayCommand]
    private async Task StartMirrorAsync(CalendarRow row)
    {
        if (row is null || !row.CanMirror) return;
        row.MirrorStatus = "";
        var (calendars, status) = await WritableAsync();
        if (calendars is null) { row.MirrorStatus = status; return; }
        row.MirrorChoices.Clear();
        foreach (var c in calendars) row.MirrorChoices.Add(c);
        row.MirrorChoice = row.MirrorChoices[0];
        row.IsChoosingMirror = true;
    }

    [RelayCommand]
    private void CancelMirror(CalendarRow row)
    {
        if (row is not null) row.IsChoosingMirror = false;
    }

    /// <summary>
    /// Keyed by the calendar, so a later publish honours the choice without asking again.
    /// Publishing then begins at once, rather than waiting for the next change.
    /// </summary>
    [RelayCommand]
    private async Task SaveMirrorAsync(CalendarRow row)
    {
        if (row is null || !row.CanMirror || row.MirrorChoice is not { } chosen) return;
        AppSettings.Update(settings => settings.CalendarTargets[row.Calendar.Uid.ToString()] = chosen.Id);
        row.IsChoosingMirror = false;
        row.MirrorTo = Named(chosen);
        await PublishNowAsync();
    }

    [RelayCommand]
    private void StopMirror(CalendarRow row)
    {
        if (row is null) return;
        AppSettings.Update(settings => settings.CalendarTargets.Remove(row.Calendar.Uid.ToString()));
        row.MirrorTo = "";
        row.MirrorStatus = "";
    }

    /// <summary>Stops publishing.</summary>
    [RelayCommand]
    private void StopPublish()
    {
        AppSettings.Update(s => s.TripsDeviceCalendar = "");
        PublishTo = "";
        PublishStatus = "";
    }

    private void LoadPublish()
    {
        OnPropertyChanged(nameof(CanPublishTrips));
        OnPropertyChanged(nameof(CanStartPublish));
        IsChoosingPublish = false;
        // Whichever calendar the choice refers to is the one being published to, whether or not the
        // list has been consulted yet; reading it again only puts its name beside it.
        var id = AppSettings.Load().TripsDeviceCalendar;
        // This is looked up only to put a name beside the choice; the stored id stays what is
        // published to.
        var chosen = id.Length == 0 ? null : CalendarWriter?.WritableCalendars().FirstOrDefault(c => c.Id == id);
        // When the stored id no longer matches any writable calendar, the raw id is shown, so the
        // user still sees that publishing is on.
        PublishTo = id.Length == 0 ? "" : chosen is null ? id : Named(chosen);

        // Each calendar already mirrored names where it is being sent, so that shows at once.
        var all = CalendarWriter?.WritableCalendars() ?? [];
        var settings = AppSettings.Load();
        var targets = settings.CalendarTargets;

        // The loadingAlerts flag stops OnTripsAlertChanged from saving the loaded value again and
        // starting a publish just because the screen opened.
        loadingAlerts = true;
        TripsAlert = AlertChoice.Of(Alerts, settings.TripsAlert);
        loadingAlerts = false;

        OnPropertyChanged(nameof(CanPublishTasks));
        OnPropertyChanged(nameof(CanStartTasks));
        IsChoosingTasks = false;
        var taskList = settings.TasksReminderList;
        // As with the trips calendar, a reminder list that can no longer be found is shown by its
        // id.
        TasksTo = taskList.Length == 0 ? "" : Reminders?.Lists().FirstOrDefault(c => c.Id == taskList) is { } reminderList
            ? Named(reminderList) : taskList;
        LoadTaskSpaces();

        foreach (var row in Rows)
        {
            row.ShowAlert(AlertChoice.Of(Alerts,
                settings.CalendarAlerts.TryGetValue(row.Calendar.Uid.ToString(), out var chosenAlert) ? chosenAlert : null));
            row.IsChoosingMirror = false;
            // A missing target shows nothing; a target no longer among the writable calendars
            // shows its raw id rather than a name.
            row.MirrorTo = !targets.TryGetValue(row.Calendar.Uid.ToString(), out var target) ? ""
                : all.FirstOrDefault(c => c.Id == target) is { } mirror ? Named(mirror) : target;
        }
        ShowResults();
    }

    /// <summary>How a calendar is named, its account beside it where there are several.</summary>
    internal static string Named(DeviceCalendar calendar) =>
        calendar.Account.Length > 0 ? calendar.Title + " · " + calendar.Account : calendar.Title;

    /// <summary>How one calendar's publish went, said in words.</summary>
    private static string StatusOf(PublishResult result)
    {
        var said = result.Error switch
        {
            "" => Loc.T("calendars.publishResult", result.Added, result.Changed, result.Removed),
            "calendarGone" => Loc.T("calendars.publishGone"),
            "folderAway" => Loc.T("calendars.publishFolderAway"),
            "notMirrored" => Loc.T("calendars.publishNotMirrored"),
            _ => ""
        };
        // Failures are added to whatever the error text said; an unknown error gives empty text,
        // so only the failure count shows.
        return result.Failed > 0 ? said + " " + Loc.T("calendars.publishFailed", result.Failed) : said;
    }

    /// <summary>A new calendar's space only needs choosing when there is more than one to choose.</summary>
    public bool HasSpaceChoice => Spaces.Count > 1;

    /// <summary>A calendar needs somewhere to live, and a space that can be written to.</summary>
    public bool CanAdd => Spaces.Count > 0;

    public async Task OpenAsync()
    {
        await LoadAsync();
        // A calendar source already named in settings is offered as the first calendar's name.
        var suggested = AppSettings.Load().CalendarSource;
        // The suggested name is offered only while there are no calendars yet; once any exist, the
        // field starts empty.
        NewName = suggested is { Length: > 0 } && Rows.Count == 0 ? suggested : "";
        // Colours rotate by calendar count: with 8 colours and 10 rows, the new calendar gets
        // Colors[2].
        NewColor = Colors[Rows.Count % Colors.Count];
        Message = "";
        IsOpen = true;
    }

    /// <summary>
    /// Reads the calendars again.
    /// </summary>
    private async Task LoadAsync()
    {
        // The loading flag keeps OnShowsTripsChanged from writing the setting back while the
        // stored value is only being shown.
        loading = true;
        ShowsTrips = !AppSettings.Load().HiddenCalendars.Contains(CalendarReads.TripsUid.ToString());
        loading = false;
        OnPropertyChanged(nameof(HasTrips));
        Rows.Clear();
        foreach (var calendar in await CalendarReads.CalendarsAsync())
            Rows.Add(new CalendarRow(calendar, Colors, ShownAsync)
            {
                HasDeviceCalendars = DeviceCalendars is not null,
                CanMirror = CalendarWriter is not null && CalendarPublisher.CanMirror(calendar),
                Alerts = Alerts,
                AlertPicked = CalendarAlertPicked
            });
        LoadPublish();
        // The chosen space is remembered across the rebuild and matched again by its Space, so a
        // reload does not reset the user's pick; when it is gone, the first space is used.
        var chosen = NewSpace?.Space;
        Spaces.Clear();
        foreach (var space in AppServices.Spaces.Where(s => s.CanEdit))
            Spaces.Add(new(space, CalendarReads.SpaceName(space)));
        NewSpace = Spaces.FirstOrDefault(s => s.Space == chosen) ?? Spaces.FirstOrDefault();
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(HasSpaceChoice));
        OnPropertyChanged(nameof(CanAdd));
    }

    // Trips is the one calendar that always exists, so all that can be decided about it is whether
    // it is used at all, and that is remembered per device, like the rest of what is shown here.
    private bool loading;

    partial void OnShowsTripsChanged(bool value)
    {
        if (loading) return;
        var uid = CalendarReads.TripsUid.ToString();
        AppSettings.Update(settings =>
        {
            // The uid is always removed first, so it is never added twice to the hidden list.
            settings.HiddenCalendars.Remove(uid);
            if (!value) settings.HiddenCalendars.Add(uid);
        });
    }

    [RelayCommand]
    private async Task CloseAsync()
    {
        IsOpen = false;
        await changed();
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        var name = NewName.Trim();
        // A missing space is reported with the same needs-name message as an empty name.
        if (name.Length == 0 || NewSpace is not { } space)
        {
            Message = Loc.T("calendars.needsName");
            return;
        }
        // Names are matched without regard to case.
        if (Rows.Any(r => r.Calendar.Space == space.Space && string.Equals(r.Name, name, StringComparison.CurrentCultureIgnoreCase)))
        {
            Message = Loc.T("calendars.taken");
            return;
        }
        // When the space gives no writer, nothing is added and the form keeps its text.
        await using (var db = space.Space.OpenDb())
            if (space.Space.WriterFor(db) is { } writer)
                await writer.AddAsync("calendar", new Dictionary<string, JsonElement>
                {
                    ["name"] = Json(name),
                    ["color"] = Json((NewColor ?? Colors[0]).Key),
                    ["email"] = Json("")
                });
            else return;
        NewName = Message = "";
        await LoadAsync();
        // This runs after the reload, so the count includes the calendar just added.
        NewColor = Colors[Rows.Count % Colors.Count];
    }

    [RelayCommand]
    private async Task SaveAsync(CalendarRow row)
    {
        if (row is null || !row.CanEdit) return;
        var name = row.Name.Trim();
        if (name.Length == 0) { Message = Loc.T("calendars.needsName"); return; }
        var values = new Dictionary<string, JsonElement>();
        // Only fields that differ are sent, and an unchanged row writes nothing and does not
        // reload.
        if (name != row.Calendar.Name) values["name"] = Json(name);
        if (row.Color is { } color && color.Key != row.Calendar.Color) values["color"] = Json(color.Key);
        if (values.Count == 0) return;
        await using (var db = row.Calendar.Space.OpenDb())
            if (row.Calendar.Space.WriterFor(db) is { } writer)
                await writer.EditAsync("calendar", row.Calendar.Uid, values);
            else return;
        Message = "";
        await LoadAsync();
    }

    /// <summary>
    /// Asks before a calendar is removed, saying how many entries go with it.
    /// </summary>
    [RelayCommand]
    private async Task RemoveAsync(CalendarRow row)
    {
        if (row is null || !row.CanEdit) return;
        int count;
        // The count is read without tracking, only to put it in the question; nothing is deleted
        // here.
        await using (var db = row.Calendar.Space.OpenDb())
            count = await db.PeriodEntries.AsNoTracking().CountAsync(e => e.Calendar == row.Calendar.Uid);
        row.RemoveText = Loc.T("calendars.removeAsk", row.Calendar.Name, count);
        row.IsConfirmingRemove = true;
    }

    [RelayCommand]
    private void CancelRemove(CalendarRow row)
    {
        if (row is not null) row.IsConfirmingRemove = false;
    }

    /// <summary>
    /// Deletes every entry the calendar holds, its connection and then the calendar itself,
    /// each as its own record.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmRemoveAsync(CalendarRow row)
    {
        if (row is null || !row.CanEdit) return;
        row.IsConfirmingRemove = false;
        // Entries go first, then the connection, then the calendar, each as its own delete, so
        // that no entry or connection is left pointing at a calendar that no longer exists.
        await using (var db = row.Calendar.Space.OpenDb())
        {
            // With no writer for the space nothing is deleted, and the method returns before the
            // sync and the reload.
            if (row.Calendar.Space.WriterFor(db) is not { } writer) return;
            var entries = await db.PeriodEntries.AsNoTracking()
                .Where(e => e.Calendar == row.Calendar.Uid).Select(e => e.Uid).ToListAsync();
            foreach (var uid in entries)
                await writer.DeleteAsync("entry", uid);
            if (row.Connection is { } connection)
                await writer.DeleteAsync("calendarConnection", connection.Uid);
            await writer.DeleteAsync("calendar", row.Calendar.Uid);
        }
        // The sync is started without awaiting it; the reload and the changed callback go ahead
        // while it runs.
        row.Calendar.Space.Sync.SyncAsync();
        await LoadAsync();
        await changed();
    }

    // Pointing a calendar at a source.

    private IDeviceCalendars? deviceCalendars;

    /// <summary>The device's calendars, for reading another calendar as one of its own.</summary>
    public IDeviceCalendars? DeviceCalendars
    {
        // A value set here takes precedence over the platform's calendars.
        get => deviceCalendars ?? Platform.DeviceCalendars;
        set => deviceCalendars = value;
    }

    public CalendarReader Reader { get; set; }

    [RelayCommand]
    private async Task StartConnectDeviceAsync(CalendarRow row)
    {
        if (row is null || !row.CanConnectDevice || DeviceCalendars is not { } calendars) return;
        row.ConnectionMessage = "";
        if (!await calendars.RequestAccessAsync())
        {
            row.ConnectionMessage = Loc.T("calendars.why.noAccess");
            return;
        }
        row.DeviceChoices.Clear();
        foreach (var c in calendars.Calendars()
            .OrderBy(c => c.Account, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase))
            row.DeviceChoices.Add(c);
        if (row.DeviceChoices.Count == 0)
        {
            row.ConnectionMessage = Loc.T("calendars.why.noDeviceCalendars");
            return;
        }
        row.DeviceChoice = row.DeviceChoices[0];
        row.IsChoosingDevice = true;
    }

    [RelayCommand]
    private void CancelConnectDevice(CalendarRow row)
    {
        if (row is not null) row.IsChoosingDevice = false;
    }

    [RelayCommand]
    private async Task ConnectDeviceAsync(CalendarRow row)
    {
        if (row is not null && row.CanEdit && row.DeviceChoice is { } chosen)
        {
            var space = row.Calendar.Space;
            if (!await WriteConnectionAsync(row, new()
                {
                    ["calendar"] = Json(row.Calendar.Uid.ToString()),
                    ["kind"] = Json("device"),
                    ["source"] = Json(chosen.Id),
                    ["sourceName"] = Json(chosen.Account.Length > 0 ? chosen.Title + " · " + chosen.Account : chosen.Title),
                    ["reader"] = Json(space.Device.Profile.DeviceId),
                    ["readerName"] = Json(space.Device.Profile.DeviceName),
                    ["lastRead"] = Json("")
                })) return;
            await LoadAsync();
            // Read at once, so the column is there rather than with the next sync.
            if (Rows.FirstOrDefault(r => r.Calendar.Uid == row.Calendar.Uid) is { Connection: { } again } shown)
                await ReadAsync(shown, again);
        }
    }

    /// <summary>Opens the form for pointing at a source by its address.</summary>
    [RelayCommand]
    private void StartConnect(CalendarRow row)
    {
        if (row is null || !row.CanEdit) return;
        row.ConnectionMessage = "";
        row.IsConnecting = true;
    }

    [RelayCommand]
    private void CancelConnect(CalendarRow row)
    {
        if (row is not null) row.IsConnecting = false;
    }

    /// <summary>Connects the calendar to the source at the address, checking it is a valid address.</summary>
    [RelayCommand]
    private async Task ConnectAsync(CalendarRow row)
    {
        if (row is null || !row.CanEdit) return;
        // The address is only checked here; the trimmed text, not the parsed result, is what gets
        // stored.
        if (CalendarFeed.Address(row.Address) is null)
        {
            row.ConnectionMessage = Loc.T("calendars.why.badAddress");
            return;
        }
        var space = row.Calendar.Space;
        if (!await WriteConnectionAsync(row, new()
            {
                ["calendar"] = Json(row.Calendar.Uid.ToString()),
                ["kind"] = Json("address"),
                ["source"] = Json(row.Address.Trim()),
                ["sourceName"] = Json(""),
                ["reader"] = Json(space.Device.Profile.DeviceId),
                ["readerName"] = Json(space.Device.Profile.DeviceName),
                ["lastRead"] = Json("")
            })) return;
        await LoadAsync();
        // Fetched at once, so the column is there rather than with the next sync.
        if (Rows.FirstOrDefault(r => r.Calendar.Uid == row.Calendar.Uid) is { Connection: { } again } shown)
            await ReadAsync(shown, again);
    }

    /// <summary>Fetches the source once, now.</summary>
    [RelayCommand]
    private async Task ReadNowAsync(CalendarRow row)
    {
        if (row is not null && row.CanReadNow && row.Connection is { } connection)
            await ReadAsync(row, connection);
    }

    private async Task ReadAsync(CalendarRow row, CalendarConnection connection)
    {
        row.IsReading = true;
        try
        {
            var result = await Reader.ReadAsync(row.Calendar.Space, connection);
            await LoadAsync();
            // The reload made new rows, so the message goes on the one now shown.
            if (Rows.FirstOrDefault(r => r.Calendar.Uid == row.Calendar.Uid) is { } shown)
                shown.ConnectionMessage = result.Failed ? Why(result.Error) : "";
        }
        finally { row.IsReading = false; }
    }

    private static string Why(string error) => CalendarRow.Why(error);

    /// <summary>
    /// This device starts fetching the calendar itself.
    /// </summary>
    [RelayCommand]
    private async Task TakeOverAsync(CalendarRow row)
    {
        if (row is null || !row.CanTakeOver || row.Connection is null) return;
        var space = row.Calendar.Space;
        // Only the reader fields are written, so the source and kind of the connection stay as
        // they were.
        if (!await WriteConnectionAsync(row, new()
            {
                ["reader"] = Json(space.Device.Profile.DeviceId),
                ["readerName"] = Json(space.Device.Profile.DeviceName)
            })) return;
        await LoadAsync();
        if (Rows.FirstOrDefault(r => r.Calendar.Uid == row.Calendar.Uid) is { Connection: { } again } shown)
            await ReadAsync(shown, again);
    }

    [RelayCommand]
    private async Task DisconnectAsync(CalendarRow row)
    {
        if (row is null || !row.CanEdit || row.Connection is null) return;
        try
        {
            await using var db = row.Calendar.Space.OpenDb();
            if (row.Calendar.Space.WriterFor(db) is not { } writer) return;
            await writer.DeleteAsync("calendarConnection", row.Connection.Uid);
        }
        catch (Exception bad) when (Problems.FolderAway(bad) || PlacesViewModel.IsFolderTrouble(bad))
        {
            Problems.Log(bad);
            row.ConnectionMessage = Loc.T("error.FolderAway");
            return;
        }
        await LoadAsync();
    }

    /// <returns>Whether the change could be written; says why otherwise.</returns>
    private static async Task<bool> WriteConnectionAsync(CalendarRow row, Dictionary<string, JsonElement> values)
    {
        try
        {
            await using var db = row.Calendar.Space.OpenDb();
            if (row.Calendar.Space.WriterFor(db) is not { } writer) return false;
            // The connection's Uid comes from the calendar's Uid, so every edit writes the same
            // record for the calendar, whether it creates the record or changes it.
            await writer.EditAsync("calendarConnection", Mapping.CalendarConnectionUid(row.Calendar.Uid), values);
            return true;
        }
        catch (Exception bad) when (Problems.FolderAway(bad) || PlacesViewModel.IsFolderTrouble(bad))
        {
            Problems.Log(bad);
            row.ConnectionMessage = Loc.T("error.FolderAway");
            return false;
        }
    }

    // The per-device memory of which calendars are being shown.

    private static Task ShownAsync(CalendarRow row)
    {
        var uid = row.Calendar.Uid.ToString();
        var shown = row.IsShown;
        AppSettings.Update(settings =>
        {
            // The uid is removed and then added back only when hidden, so there is at most one
            // entry per calendar.
            settings.HiddenCalendars.Remove(uid);
            if (!shown) settings.HiddenCalendars.Add(uid);
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Each value is turned into a JsonElement so the writer's field dictionaries can hold strings
    /// of any kind.
    /// </summary>
    private static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);
}
