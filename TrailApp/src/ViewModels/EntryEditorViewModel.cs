using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Engine;
using Trail.Engine.Plan;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

// The small form for one entry or task - the modal that floats over whichever
// module is up. It is one form for plan, work and the ideas bin. The kind
// decides what is asked: meetings keep a time span, a place, people and a state
// to answer; spans a place and the people involved; notes and ideas only what
// they hold.

public partial class EntryEditorViewModel : EditSheet
{
    private readonly Func<Task> needRefresh;

    // What is open, or nothing when the sheet is opening a new one.
    private Guid? _uid;
    private EditKind? _openedAs;
    // The space the entry was read from - save it back there, not into
    // somewhere else the sheet happened to be opened over.
    private Workspace? _space;
    // Where an imported one came from - kept when the entry is moved.
    private string? _source;
    // The paths of the offered notes by their title.
    private Dictionary<string, string> _paths =
        new(StringComparer.CurrentCultureIgnoreCase);

    public EntryEditorViewModel(Func<Task> saved)
    {
        needRefresh = saved;
        Kinds =
        [
            new KindChoice(EditKind.Meeting, Loc.T("edit.kind.Meeting")),
            new KindChoice(EditKind.Span, Loc.T("edit.kind.Span")),
            new KindChoice(EditKind.Note, Loc.T("edit.kind.Note")),
            new KindChoice(EditKind.Idea, Loc.T("edit.kind.Idea")),
            new KindChoice(EditKind.Task, Loc.T("edit.kind.Task")),
        ];
        Answers =
        [
            new AttendanceChoice("", Loc.T("edit.accepted")),
            new AttendanceChoice("tentative", Loc.T("attendance.Tentative")),
            new AttendanceChoice("unanswered", Loc.T("attendance.Unanswered")),
            new AttendanceChoice("declined", Loc.T("attendance.Declined")),
            new AttendanceChoice("cancelled", Loc.T("attendance.Cancelled")),
        ];
        Priorities =
        [
            new PriorityChoice((string?)null, Loc.T("edit.noPriority")),
            new PriorityChoice("highest", Loc.T("priority.Highest")),
            new PriorityChoice("high", Loc.T("priority.High")),
            new PriorityChoice("medium", Loc.T("priority.Medium")),
            new PriorityChoice("low", Loc.T("priority.Low")),
            new PriorityChoice("lowest", Loc.T("priority.Lowest")),
        ];
    }

    public IReadOnlyList<KindChoice> Kinds { get; }
    public IReadOnlyList<AttendanceChoice> Answers { get; }
    public IReadOnlyList<PriorityChoice> Priorities { get; }
    public ObservableCollection<string> Contexts { get; } = [];
    public ObservableCollection<string> Places { get; } = [];
    public ObservableCollection<string> People { get; } = [];

    public ObservableCollection<CalendarChoice> Calendars { get; } = [];
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCalendar))]
    private CalendarChoice? calendar;
    public bool HasCalendar => HasPlace && Calendars.Count > 0;
    [ObservableProperty]
    private bool isNew;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanChange))]
    private bool isConnected;
    public bool CanChange => !IsConnected;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsMeeting), nameof(IsTask), nameof(HasPlace), nameof(IsEntry), nameof(HasCalendar))]
    private KindChoice? kind;

    public bool IsMeeting => Kind?.Kind == EditKind.Meeting;
    public bool IsTask => Kind?.Kind == EditKind.Task;
    public bool IsEntry => !IsTask;
    public bool HasPlace => Kind?.Kind is EditKind.Meeting or EditKind.Span;

    [ObservableProperty] private DateTime? day;
    [ObservableProperty] private string start = "";
    [ObservableProperty] private string end = "";
    [ObservableProperty] private string text = "";
    [ObservableProperty] private string context = "";
    [ObservableProperty] private string place = "";
    [ObservableProperty] private string persons = "";
    [ObservableProperty] private string notes = "";
    [ObservableProperty] private AttendanceChoice? answer;
    [ObservableProperty] private PriorityChoice? priority;
    [ObservableProperty] private DateTime? due;
    [ObservableProperty] private string message = "";

    // The reminders the options offer - the entry's own set and the task's own
    // set (none first, then only reminders ahead of time), and the one chosen.
    public IReadOnlyList<AlertChoice> Alerts { get; } = AlertChoice.ForItem();
    /// <summary>
    /// "None" has null minutes and comes first; reminders at zero or after the time are not offered
    /// for tasks.
    /// </summary>
    public IReadOnlyList<AlertChoice> TaskAlerts { get; } = new List<AlertChoice>
    { new AlertChoice(null, Loc.T("edit.taskAlert.none")) }
        .Concat(AlertChoice.List().Where(c => c.Minutes > 0)).ToList();
    [ObservableProperty] private AlertChoice? alert;
    [ObservableProperty] private AlertChoice? taskAlert;
    [ObservableProperty] private IReadOnlyList<RepeatChoice> repeats =
        RepeatChoice.List(null);
    [ObservableProperty] private RepeatChoice? repeat;
    // The reminder and the repeat rule as they were opened (the entry's set, the
    // task's first one) - so saving only writes back what was changed.
    private int? _alertBefore;
    /// <summary>
    /// The three values are compared one by one in TaskExtras; each one that differs is sent as its
    /// own field.
    /// </summary>
    private (string? Time, int? Alert, string? Recurrence) _taskBefore;

    public async Task OpenNewAsync(string day)
    {
        await LoadChoicesAsync();
        _uid = null; _openedAs = null; _space = null; _source = null;
        // Remember the calendar the last entry went into - the common case is
        // keeping on adding to the same one.
        var remembered = AppSettings.Load().DefaultCalendar;
        Calendar = Calendars.FirstOrDefault(c => c.Calendar.Uid.ToString() == remembered)
                   ?? Calendars.FirstOrDefault();
        IsNew = true;
        IsConnected = false;
        Kind = Kinds[0];
        Day = Parse(day);
        Start = "";
        End = "";
        Text = Context = Place = Persons = Notes = Message = "";
        Answer = Answers[0];
        Priority = Priorities[0];
        Due = null;
        Alert = Alerts[0];
        _alertBefore = null;
        ResetTask(null);
        IsOpen = true;
    }

    // A bin next step is a task: filed in the context it came from and coming up
    // on the given day.
    public async Task OpenFollowUpAsync(string day, string context)
    {
        await OpenNewAsync(day);
        Kind = Kinds.First(k => k.Kind == EditKind.Task);
        Context = context;
        // Settled is called after Kind and Context change, so the follow-up's prefill is taken as
        // the starting state rather than as unsaved edits.
        Settled();
    }

    public async Task OpenEntryAsync(PeriodEntry entry, Workspace space,
        SpaceCalendar? calendar = null)
    {
        await LoadChoicesAsync();
        _uid = entry.Uid;
        _space = space;
        _source = entry.Source;
        Calendar = Calendars.FirstOrDefault(
            c => c.Calendar.Uid == calendar?.Uid && ReferenceEquals(c.Calendar.Space, space));
        IsNew = false;
        IsConnected = calendar?.IsConnected ?? false;
        Kind = Kinds.First(k => k.Kind == KindOf(entry.Kind));
        _openedAs = Kind.Kind;
        // Parse reads only the first ten characters, so a day stored with a time part still loads.
        // A string shorter than ten throws.
        Day = entry.Day is null ? null : Parse(entry.Day);
        Start = entry.Start;
        End = entry.End;
        Text = entry.Text;
        Context = entry.Context?.Title ?? "";
        Place = entry.Place?.Title ?? "";
        Persons = string.Join(", ", entry.Persons.Select(p => p.Title));
        Notes = entry.Notes;
        // An attendance value that matches no choice is shown as the accepted one (""), and saving
        // writes "" back.
        Answer = Answers.FirstOrDefault(a => a.Value == entry.Attendance) ?? Answers[0];
        Alert = AlertChoice.Of(Alerts, entry.Alert);
        _alertBefore = entry.Alert;
        Priority = Priorities[0];
        Due = null;
        ResetTask(null);
        Message = "";
        IsOpen = true;
    }

    public async Task OpenTaskAsync(TaskLine task, Workspace? space = null)
    {
        await LoadChoicesAsync();
        _uid = task.Uid;
        _space = space ?? AppServices.Private;
        _source = null;
        Calendar = null;
        IsNew = false;
        IsConnected = false;
        Kind = Kinds.First(k => k.Kind == EditKind.Task);
        _openedAs = EditKind.Task;
        var on = PlanViewModel.PlacedOn(task);
        Day = on is null ? null : Parse(on);
        Start = task.Time ?? "";
        End = "";
        Text = Formats.PlainLinks(task.Text);
        Context = task.Links.FirstOrDefault()?.Title ?? "";
        // Tasks have no place, people or notes in this form; these are cleared so values left over
        // from an earlier opening are not shown.
        Persons = Notes = Message = Place = "";
        Answer = Answers[0];
        Alert = Alerts[0];
        _alertBefore = null;
        Priority = Priorities.FirstOrDefault(p => p.Value == task.Priority) ?? Priorities[0];
        Due = task.Due is null ? null : Parse(task.Due);
        ResetTask(task);
        IsOpen = true;
    }

    [RelayCommand]
    public void Duplicate()
    {
        // Only an opened record can be copied. On a new sheet the command does nothing.
        if (_uid is null) return;
        // The copy is new: the same wording, day and time, but nothing connected
        // to what it was copied from.
        _uid = null;
        _openedAs = null;
        _source = null;
        if (!IsTask)
        {
            _space = null;
            var elsewhere = Calendars.Where(c => !c.Calendar.IsConnected).ToList();
            // The copy goes where the original was.
            var remembered = AppSettings.Load().DefaultCalendar;
            // Connected calendars are left out, because the copy must be editable. The original
            // calendar is preferred, then the remembered one, then the first one that can be
            // edited.
            Calendar = elsewhere.FirstOrDefault(c => c.Calendar.Uid == Calendar?.Calendar.Uid)
                ?? elsewhere.FirstOrDefault(c => c.Calendar.Uid.ToString() == remembered)
                ?? elsewhere.FirstOrDefault();
            // A copy of a cancelled meeting is reset to unanswered, so the new entry does not
            // start out cancelled.
            if (Answer!.Value == "cancelled")
                Answer = Answers.First(a => a.Value == "unanswered");
            // A copy is new - its reminder is written anew.
            _alertBefore = null;
        }
        else
        {
            // Seen as new: a later save writes every part.
            _taskBefore = (null, null, null);
        }
        IsConnected = false;
        IsNew = true;
        Message = "";
        Settled();
    }

    // The repeat rule, reminder and time a task was opened with.
    private void ResetTask(TaskLine? task)
    {
        Repeats = RepeatChoice.List(task?.Recurrence);
        Repeat = Repeats.FirstOrDefault(r => r.Rule == task?.Recurrence) ?? Repeats[0];
        TaskAlert = AlertChoice.Of(TaskAlerts, task?.Alert);
        _taskBefore = (task?.Time, task?.Alert, task?.Recurrence);
    }

    [RelayCommand]
    private void Cancel() => Unsaved.Leave();

    [RelayCommand]
    private async Task SaveAsync()
    {
        if (IsConnected) return;
        // Text or a context is enough, so an entry with only a context can be saved.
        if (string.IsNullOrWhiteSpace(Text) && string.IsNullOrWhiteSpace(Context))
        { Message = Loc.T("edit.needsText"); return; }
        if (Day is null && IsEntry)
        { Message = Loc.T("edit.needsDay"); return; }
        // A meeting needs both ends to read as a clock and a task needs its start to; Clock
        // returns "" for blank input, so an empty time still passes here.
        if (IsMeeting && (Clock(Start) is null || Clock(End) is null)
            || IsTask && Clock(Start) is null)
        { Message = Loc.T("edit.badTime"); return; }
        // A plan entry and a task are different records - a later save must stay
        // with what was opened.
        if (_uid is not null && _openedAs is EditKind opened
            && (opened == EditKind.Task) != IsTask)
        { Message = Loc.T("edit.kindFixed"); return; }

        var values = IsTask ? TaskValues() : EntryValues();
        var guid = IsTask ? "task" : "entry";
        var target = TargetSpace();
        await using (var db = target.OpenDb())
        {
            var writer = target.WriterFor(db);
            if (writer is null) { Message = Loc.T("edit.readOnlySpace"); return; }
            // Saved into another space than it was read from, the entry is added
            // there and taken out of the old one.
            var moving = _uid is not null && _space is not null && !ReferenceEquals(_space, target);
            Guid written;
            if (_uid is { } uid && !moving)
            {
                await writer.EditAsync(guid, uid, values);
                written = uid;
            }
            else
            {
                // A moved entry keeps where it was imported from.
                if (_uid is not null && _source is not null) values["source"] = Json(_source);
                written = await writer.AddAsync(guid, values);
            }

            // The reminder is written on its own - parts outside this form stay
            // beside it.
            var alert = IsMeeting ? Alert!.Minutes : null;
            // The reminder is written again when it changed, or when a moved entry has one, since
            // the added copy in the new space would otherwise carry none.
            if (IsEntry && (alert != _alertBefore || moving && alert is not null))
                await writer.EditAsync("entry", written,
                    new Dictionary<string, JsonElement> { ["alert"] = Json(alert) });
            if (IsTask
                && TaskExtras() is { Count: > 0 } extras)
                await writer.EditAsync("task", written, extras);
        }

        // Moved into another place the whole record comes out of the place it was.
        if (_uid is { } moved && !IsTask && _space is { } from && !ReferenceEquals(from, target))
        {
            await using var old = from.OpenDb();
            if (from.WriterFor(old) is { } gone)
                await gone.DeleteAsync("entry", moved);
        }
        // Only a first save updates the remembered calendar; editing an existing entry never
        // changes it.
        if (_uid is null && HasCalendar && Calendar is { } chosen)
            AppSettings.Update(s => s.DefaultCalendar = chosen.Calendar.Uid.ToString());
        IsOpen = false;
        await needRefresh();
    }

    // An entry goes into the calendar chosen beside the place; one that was read
    // from another place keeps there; anything else goes into the plan's space.
    // A task stays where it was read from, or goes into the private space.
    private Workspace TargetSpace()
    {
        if (!IsTask)
        {
            if (HasCalendar && Calendar is { } chosen) return chosen.Calendar.Space;
            if (_space is { } place) return place;
            return AppServices.SpaceOf(Module.Plan);
        }
        return _space ?? AppServices.Private;
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Connected calendars are read-only here; the record type deleted follows what was opened,
        // not the kind shown now.
        if (_uid is not { } uid || IsConnected) return;
        var target = _space ?? AppServices.Private;
        await using var db = target.OpenDb();
        var writer = target.WriterFor(db);
        if (writer is null) { Message = Loc.T("edit.readOnlySpace"); return; }
        await writer.DeleteAsync(_openedAs == EditKind.Task ? "task" : "entry", uid);
        IsOpen = false;
        await needRefresh();
    }

    // The part this kind keeps - old values the form has no place for stay.
    private Dictionary<string, JsonElement> EntryValues()
    {
        // Enum name lowercased, e.g. Meeting gives "meeting", which matches what KindOf reads
        // back.
        var kind = Kind!.Kind.ToString().ToLowerInvariant();
        var values = new Dictionary<string, JsonElement>
        {
            ["day"] = Json(Iso(Day!.Value)),
            ["kind"] = Json(kind),
            ["text"] = Json(Text.Trim()),
            ["context"] = Json(Linked(Context)),
            ["notes"] = Json(Notes.Trim()),
            // Blanked when the entry is no longer of a kind that keeps one.
            ["start"] = Json(IsMeeting ? Clock(Start) ?? "" : ""),
            ["end"] = Json(IsMeeting ? Clock(End) ?? "" : ""),
            ["attendance"] = Json(IsMeeting ? Answer!.Value : ""),
            ["place"] = Json(HasPlace ? Linked(Place) : null),
            ["persons"] = Json(IsMeeting || Kind.Kind == EditKind.Span
                ? Persons.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(Linked).OfType<object>().ToList()
                : new List<object>()),
        };
        // With a calendar chosen, the entry records which one it goes into.
        if (HasCalendar && Calendar is { } chosen)
            values["calendar"] = Json(chosen.Calendar.Uid.ToString());
        return values;
    }

    // A task's wording, priority, due day and link; a new one is placed on a
    // day, an opened one is scheduled on the chosen day.
    private Dictionary<string, JsonElement> TaskValues()
    {
        var link = Linked(Context);
        var values = new Dictionary<string, JsonElement>
        {
            ["text"] = Json(Text.Trim()),
            ["priority"] = Json(Priority!.Value),
            ["due"] = Json(Due is { } d ? Iso(d) : null),
            ["links"] = Json(link is null ? Array.Empty<object>() : new[] { link }),
        };
        // A new task belongs where it is offered - today when nothing else
        // was chosen; a moved one keeps its day.
        if (_uid is null) values["day"] = Json(Day is { } day ? Iso(day)
            : AppServices.Today);
        else if (Day is { } moved) values["scheduled"] = Json(Iso(moved));
        return values;
    }

    // A task's own time, reminder and repeat rule - written only where they
    // were changed, so parts this form does not show stay as they are.
    private Dictionary<string, JsonElement>? TaskExtras()
    {
        // A blank or unreadable time is stored as null, not as "", so it matches a task that had
        // no time. An unreadable one is already stopped by SaveAsync.
        string? time = Clock(Start) is { Length: > 0 } c ? c : null;
        var values = new Dictionary<string, JsonElement>();
        if (time != _taskBefore.Time) values["time"] = Json(time);
        if (TaskAlert!.Minutes != _taskBefore.Alert)
            values["alert"] = Json(TaskAlert.Minutes);
        if (Repeat!.Rule != _taskBefore.Recurrence)
            values["recurrence"] = Json(Repeat.Rule);
        return values;
    }

    // A typed title becomes a reference; one matching a known title carries
    // that note's path.
    private object? Linked(string title)
    {
        var trimmed = title.Trim();
        if (trimmed.Length == 0) return null;
        return _paths.TryGetValue(trimmed, out var path)
            ? new { title = trimmed, path }
            : new { title = trimmed, path = (string?)null };
    }

    private async Task LoadChoicesAsync()
    {
        await using var db = AppServices.OpenDb();
        // Contexts are areas, goals and projects; places are places, cities and
        // countries.
        var rows = await db.Records.AsNoTracking()
            .Where(r => r.Source == "nodatrail" && (r.Family == "area" || r.Family == "goal" || r.Family == "project")
                     || r.Source == "apertrail" && (r.Family == "place" || r.Family == "city" || r.Family == "country"))
            .Select(r => new { r.Source, r.Path, r.Json }).ToListAsync();
        var contacts = await db.Contacts.AsNoTracking()
            .Select(c => new { c.Title, c.Path, c.Kind }).ToListAsync();

        // A fresh map on each load, so titles from an earlier opening cannot resolve to old paths.
        _paths = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        void Fill(ObservableCollection<string> list, IEnumerable<(string Title, string Path)> items)
        {
            list.Clear();
            // The same title twice is the same name whichever place it was filed
            // in - the first one found keeps its path.
            foreach (var (title, path) in items.OrderBy(i => i.Title, StringComparer.CurrentCultureIgnoreCase))
                if (_paths.TryAdd(title, path)) list.Add(title);
        }
        Fill(Contexts, rows.Where(r => r.Source == "nodatrail")
            .Select(r => (TitleOf(r.Json, r.Path), r.Path)));
        // Companies are offered as places too.
        Fill(Places, rows.Where(r => r.Source == "apertrail")
            .Select(r => (TitleOf(r.Json, r.Path), r.Path))
            .Concat(contacts.Where(c => c.Kind == "company").Select(c => (c.Title, c.Path))));
        Fill(People, contacts.Where(c => c.Kind == "person").Select(c => (c.Title, c.Path)));

        Calendars.Clear();
        foreach (var calendar in await CalendarReads.CalendarsAsync())
            if (calendar.Space.CanEdit) Calendars.Add(new CalendarChoice(calendar));
        OnPropertyChanged(nameof(HasCalendar));
    }

    private static string TitleOf(string json, string path)
    {
        using var doc = JsonDocument.Parse(json);
        // A missing or null title falls back to the record's path, so every row shows some label.
        return doc.RootElement.TryGetProperty("title", out var t)
            ? t.GetString() ?? path : path;
    }

    private static EditKind KindOf(string kind) => kind switch
    {
        "meeting" => EditKind.Meeting,
        "span" => EditKind.Span,
        "idea" => EditKind.Idea,
        _ => EditKind.Note,
    };

    // One value as the record stores it - the same serializer the service uses.
    private static JsonElement Json<T>(T value)
        => JsonSerializer.SerializeToElement(value);

    private static DateTime Parse(string iso)
        => DateTime.ParseExact(iso[..10], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    private static string Iso(DateTime day) => day.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    // What was typed as a clock, as HH:mm - the way people write it. The time
    // editor hands over what it holds rather than a checked reading.
    public static string? Clock(string typed)
    {
        var t = typed.Trim();
        if (t.Length == 0) return "";
        // Dots and an 'h' separator are read as ':'; a trailing ':' is dropped so "9h" and "9:"
        // count as a bare hour.
        var c = t.Replace('.', ':').Replace('h', ':').TrimEnd(':');
        // Digits alone: one or two as the hour, three or four as the clock.
        if (c.Length is 1 or 2 && c.All(char.IsDigit)) c += ":00";
        else if (c.Length is 3 or 4 && c.All(char.IsDigit)) c = c.PadLeft(4, '0').Insert(2, ":");
        return TimeOnly.TryParseExact(c, ["HH:mm", "H:mm"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var time)
            ? time.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : null;
    }
}
