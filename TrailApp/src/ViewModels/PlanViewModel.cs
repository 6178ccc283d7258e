/*
 * Drives every view of the plan: Mode and Day (an ISO yyyy-MM-dd string) mark the position, and
 * LoadAsync opens one database and fills only the collections of that mode: the day's strip,
 * bands, trip days, thoughts, tasks, deadlines, payments and occasions; the week's days and bars;
 * the month grid; the year's small months; or the filtered task list. Navigation commands change
 * Day or Mode and then call LoadAsync again, and GoToAsync also accepts "week:" and "month:" keys.
 * The editor, import and calendars view models each receive ReloadAsync, which reloads the current
 * mode and raises Changed. Ticking a task writes through that task's own space and reads the tasks
 * again. Copy and paste go through the shared static PlanClipboard, whose Changed event keeps
 * HasCopy current.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Trail.Data;
using Trail.Engine.Money;
using Trail.Engine.People;
using Trail.Engine.Plan;
using Trail.Engine.Travel;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>A day, a week, a month or a year of the plan, or its task list.</summary>
public partial class PlanViewModel : ViewModelBase
{
    /// <summary>
    /// The seven day chips of the week around Day, Monday first. Only FillStrip rebuilds them, and
    /// only during a day load.
    /// </summary>
    public ObservableCollection<DayChip> Strip { get; } = new();

    /// <summary>
    /// The day's own entries whose kind belongs to the "schedule" section, with trip entries left
    /// out. ScheduleBands regroups these same items.
    /// </summary>
    public ObservableCollection<EntryItem> Schedule { get; } = new();

    /// <summary>
    /// One row for each trip that touches the shown day. Lines of that trip's items that continue
    /// from earlier days come first.
    /// </summary>
    public ObservableCollection<PlanTripDay> TripDays { get; } = new();

    /// <summary>The day's schedule, split into the bands of the day.</summary>
    public ObservableCollection<ScheduleBand> ScheduleBands { get; } = new();

    /// <summary>
    /// Deadlines from the board that fall on the shown day, each with its title, a goal or project
    /// label, and its path.
    /// </summary>
    public ObservableCollection<DeadlineRow> Deadlines { get; } = new();

    /// <summary>
    /// Contacts with an occasion on the shown day. OpenOccasion passes a row's contact id out
    /// through OpenContact.
    /// </summary>
    public ObservableCollection<OccasionRow> Occasions { get; } = new();

    /// <summary>
    /// Raised with the contact id of an occasion row. Whatever opens the contact listens outside
    /// this class.
    /// </summary>
    public event Action<Guid>? OpenContact;

    [RelayCommand]
    private void OpenOccasion(OccasionRow? row)
    {
        // A null row, which a command parameter can be, does nothing.
        if (row is not null) OpenContact?.Invoke(row.Contact);
    }

    /// <summary>The day's payments.</summary>
    public ObservableCollection<MoneyDayRow> Money { get; } = new();

    /// <summary>The day holds thoughts, deadlines, payments or occasions.</summary>
    [ObservableProperty]
    private bool hasDayRest;

    /// <summary>The day holds a schedule or tasks.</summary>
    [ObservableProperty]
    private bool hasDayMain;

    /// <summary>The shown day is today.</summary>
    [ObservableProperty]
    private bool isDayToday;

    /// <summary>
    /// The bool is false when a row is only to be opened and true when it is to be marked paid.
    /// </summary>
    public event Action<MoneyDayRow, bool>? OpenMoney;

    [RelayCommand]
    private void OpenMoneyRow(MoneyDayRow? row)
    {
        // Opening a row needs no edit right, so read-only users can still look at a payment.
        if (row is not null) OpenMoney?.Invoke(row, false);
    }

    [RelayCommand]
    private void MarkMoneyPaid(MoneyDayRow? row)
    {
        // Marking paid also needs CanEdit; without it the command does nothing.
        if (row is not null && CanEdit) OpenMoney?.Invoke(row, true);
    }

    /// <summary>
    /// The day's own entries whose kind belongs to the "thoughts" section, trip entries left out.
    /// </summary>
    public ObservableCollection<EntryItem> Thoughts { get; } = new();

    /// <summary>The day's own tasks, open and done.</summary>
    public ObservableCollection<TaskItem> Tasks { get; } = new();

    /// <summary>
    /// Seven rows, Monday to Sunday. Each row holds all its entries, its entries that are not bars,
    /// and its open tasks.
    /// </summary>
    public ObservableCollection<WeekDay> Week { get; } = new();

    /// <summary>
    /// Rows of seven cells that span whole weeks, from the Monday on or before the 1st to the
    /// Sunday on or after the last day. Each row carries its own lanes of bars.
    /// </summary>
    public ObservableCollection<MonthWeek> MonthWeeks { get; } = new();

    /// <summary>The month, all its cells.</summary>
    public IEnumerable<MonthCell> Month => MonthWeeks.SelectMany(w => w.Cells);

    /// <summary>The week's bookings as bars that run from day to day.</summary>
    public ObservableCollection<SpanLane> WeekLanes { get; } = new();

    /// <summary>The weekday names above the month grid.</summary>
    public ObservableCollection<string> Weekdays { get; } = new();

    /// <summary>Year view: every month of the year, each with the days that hold something.</summary>
    public ObservableCollection<YearMonth> YearMonths { get; } = new();

    /// <summary>The weekday initials above each month of the year.</summary>
    public ObservableCollection<string> YearWeekdays { get; } = new();

    /// <summary>
    /// Built with ReloadAsync, so a saved edit reloads this view.
    /// </summary>
    public EntryEditorViewModel Editor { get; }

    public CalendarImportViewModel Calendar { get; }

    public CalendarsViewModel Calendars { get; }

    /// <summary>
    /// All three child view models get ReloadAsync as their callback. The static clipboard's
    /// Changed event keeps HasCopy current, and HasCopy is also read once here so a copy made
    /// before this view model existed still counts.
    /// </summary>
    public PlanViewModel()
    {
        Editor = new EntryEditorViewModel(ReloadAsync);
        Calendar = new CalendarImportViewModel(ReloadAsync);
        Calendars = new CalendarsViewModel(ReloadAsync);
        PlanClipboard.Changed += () => HasCopy = PlanClipboard.HasCopy;
        HasCopy = PlanClipboard.HasCopy;
    }

    /// <summary>What the last copy or paste did.</summary>
    [ObservableProperty]
    private string copyMessage = "";

    /// <summary>An item is on the clipboard.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPaste))]
    private bool hasCopy;

    /// <summary>
    /// Both of its inputs raise its change: hasCopy through NotifyPropertyChangedFor, and CanEdit
    /// through OnCanEditChanged.
    /// </summary>
    public bool CanPaste => HasCopy && CanEdit;

    /// <summary>
    /// Carries the plain text of a copied entry or task to whoever listens.
    /// </summary>
    public event Action<string>? CopiedText;

    [RelayCommand]
    private void CopyEntry(EntryItem? item)
    {
        // Without a parameter the selected entry is copied. Trips are never copied.
        item ??= Selected;
        if (item is null || item.IsTrip) return;
        // An entry with no space is copied as belonging to AppServices.Private. The calendar uid
        // is passed only when the entry came from a calendar.
        PlanClipboard.Copy(item.Entry, item.Space ?? AppServices.Private, item.Calendar?.Uid);
        CopiedText?.Invoke(PlanClipboard.TextOf(item.Entry));
        CopyMessage = Loc.T("plan.copy.done", PlanClipboard.Caption ?? "");
    }

    [RelayCommand]
    private void CopyTask(TaskItem? item)
    {
        if (item is null) return;
        PlanClipboard.Copy(item.Task, item.Space);
        CopiedText?.Invoke(PlanClipboard.TextOf(item.Task));
        CopyMessage = Loc.T("plan.copy.done", PlanClipboard.Caption ?? "");
    }

    /// <summary>Puts the clipboard down the day under the pointer, or today.</summary>
    [RelayCommand]
    private async Task PasteAsync(string? day)
    {
        // The paste lands on the day under the pointer, or on the shown Day when none is given.
        // PlanClipboard.PasteAsync returns null on success, or a message saying why the paste was
        // blocked. That message becomes CopyMessage, and a blocked paste skips the reload.
        if (!CanPaste) return;
        var target = day ?? Day;
        var blocked = await PlanClipboard.PasteAsync(target, await CalendarReads.CalendarsAsync());
        CopyMessage = blocked ?? Loc.T("plan.paste.done", PlanClipboard.Caption ?? "", Formats.DayLong(target));
        if (blocked is null) await ReloadAsync();
    }

    [RelayCommand]
    private async Task DuplicateEntryAsync(EntryItem? item)
    {
        // The editor first loads the entry as it stands; Duplicate is then called on what it
        // holds. Trips and read-only users are turned away before that.
        item ??= Selected;
        if (item is null || item.IsTrip || !CanEdit) return;
        await Editor.OpenEntryAsync(item.Entry, item.Space ?? AppServices.Private, item.Calendar);
        Editor.Duplicate();
    }

    [RelayCommand]
    private async Task DuplicateTaskAsync(TaskItem? item)
    {
        // Same order as entries: the task is loaded into the editor first, and Duplicate runs
        // after it.
        if (item is null || !CanEdit) return;
        await Editor.OpenTaskAsync(item.Task, item.Space);
        Editor.Duplicate();
    }

    /// <summary>
    /// Setting the mode raises changes for every Is*Mode flag, HasPeriod and both tips, but it does
    /// not reload. Callers such as SwitchAsync and GoToAsync call LoadAsync themselves.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsDayMode), nameof(IsWeekMode), nameof(IsMonthMode),
        nameof(IsYearMode), nameof(IsTasksMode), nameof(HasPeriod), nameof(PreviousTip), nameof(NextTip))]
    private PlanMode mode = PlanMode.Day;

    /// <summary>A week, a month, a year: what the arrows move by.</summary>
    public string PreviousTip => Mode switch
    {
        PlanMode.Week => Loc.T("plan.previousWeek"),
        PlanMode.Month => Loc.T("plan.previousMonth"),
        PlanMode.Year => Loc.T("plan.previousYear"),
        _ => Loc.T("plan.previous"),
    };

    /// <summary>
    /// Mirrors PreviousTip. Day mode and the task list fall back to the plain "next" text.
    /// </summary>
    public string NextTip => Mode switch
    {
        PlanMode.Week => Loc.T("plan.nextWeek"),
        PlanMode.Month => Loc.T("plan.nextMonth"),
        PlanMode.Year => Loc.T("plan.nextYear"),
        _ => Loc.T("plan.next"),
    };

    /// <summary>
    /// One flag per mode, so the view can show or hide each layout.
    /// </summary>
    public bool IsDayMode => Mode == PlanMode.Day;

    public bool IsWeekMode => Mode == PlanMode.Week;

    public bool IsMonthMode => Mode == PlanMode.Month;

    public bool IsYearMode => Mode == PlanMode.Year;

    public bool IsTasksMode => Mode == PlanMode.Tasks;

    /// <summary>Everything else of the plan is a period to move through; the task list is not.</summary>
    public bool HasPeriod => Mode != PlanMode.Tasks;

    /// <summary>
    /// The shown position as a fixed-width ISO yyyy-MM-dd string. Because of that fixed width, the
    /// ordinal string comparisons used across this class order days the same way as dates. Date and
    /// Iso convert between this string and DateOnly.
    /// </summary>
    [ObservableProperty]
    private string day = AppServices.Today;

    /// <summary>The title of the shown day, week, month, year or task list.</summary>
    [ObservableProperty]
    private string heading = "";

    /// <summary>
    /// True only when the day view has nothing at all to show, counting the period note's text.
    /// </summary>
    [ObservableProperty]
    private bool isEmptyDay;

    /// <summary>The note of the shown day, week or month.</summary>
    public NoteTextViewModel PeriodNote { get; } = new();

    /// <summary>
    /// Copied from AppServices.CanEdit at the start of every LoadAsync. It gates every editing
    /// command here.
    /// </summary>
    [ObservableProperty]
    private bool canEdit;

    /// <summary>
    /// CanPaste depends on CanEdit as well, so its change is raised here by hand.
    /// </summary>
    partial void OnCanEditChanged(bool value) => OnPropertyChanged(nameof(CanPaste));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedCaption))]
    private EntryItem? selected;

    /// <summary>
    /// Empty with no selection. A trip shows the trip label, a calendar entry wraps its kind in the
    /// fromCalendar text, and any other entry shows its kind alone.
    /// </summary>
    public string SelectedCaption => Selected is null
        ? ""
        : Selected.IsTrip
            ? Loc.T("plan.trip")
            : Selected.FromCalendar ? Loc.T("plan.fromCalendar", Selected.Kind) : Selected.Kind;

    /// <summary>Highlights what was touched, so the action visibly lands; nothing opens.</summary>
    [RelayCommand]
    private void Select(EntryItem? item) => Selected = item;

    /// <summary>Opens a trip's page.</summary>
    public event Action<string>? OpenTrip;

    /// <summary>
    /// The path is the trip's page path, passed out through OpenTrip. A null path does nothing.
    /// </summary>
    [RelayCommand]
    private void OpenTripDay(string? path)
    {
        if (path is not null) OpenTrip?.Invoke(path);
    }

    /// <summary>Opens the editor for a follow-up to the selected item.</summary>
    [RelayCommand]
    private async Task AddFollowUpAsync()
    {
        // The follow-up uses the selected entry's own day, or the shown Day when the entry has
        // none. It also uses the title of the entry's context, or an empty string.
        if (Selected is null || !CanEdit) return;
        await Editor.OpenFollowUpAsync(
            Selected.Entry.Day ?? Day,
            Selected.Entry.Context?.Title ?? "");
    }

    /// <summary>Reads what the current mode shows.</summary>
    public async Task LoadAsync()
    {
        // CanEdit is refreshed on every load, so a change of rights takes effect at the next load.
        // A single database serves the whole load and is disposed when it ends.
        CanEdit = AppServices.CanEdit;
        await using var db = AppServices.OpenDb();
        // Each loader fills only its own mode's collections. The other modes' collections keep
        // whatever they last held.
        switch (Mode)
        {
            case PlanMode.Day: await LoadDayAsync(db); break;
            case PlanMode.Week: await LoadWeekAsync(db); break;
            case PlanMode.Month: await LoadMonthAsync(db); break;
            case PlanMode.Year: await LoadYearAsync(db); break;
            case PlanMode.Tasks: await LoadTasksAsync(db); break;
        }
    }

    /// <summary>Reloads after an edit and tells the shell the day's marks may have changed.</summary>
    private async Task ReloadAsync()
    {
        // Used as the callback of the child view models. It reloads first, so listeners to Changed
        // see the new state.
        await LoadAsync();
        Changed?.Invoke();
    }

    private async Task LoadDayAsync(TrailDb db)
    {
        // The strip is rebuilt on every day load, so its selected chip follows Day.
        Heading = Formats.DayLong(Day);
        FillStrip();

        // The items are rebuilt below, so the old selected instance is gone afterwards. Its uid
        // and space are kept so the matching new item can be selected again at the end.
        var keep = Selected?.Uid;
        var keepSpace = Selected?.Space;
        var entries = await CalendarReads.EntriesAsync(db, Day, Day, false);
        TripDays.Clear();
        // Continuing trip items are collected once. Each trip day then gets only those with the
        // same trip path.
        var continuing = entries.Select(e => e.TripItem).OfType<PlannedTripItem>()
            .Where(i => i.Continues).ToList();
        foreach (var trip in entries.Select(e => e.Trip).OfType<PlannedTripDay>())
            TripDays.Add(TripDayOf(trip, continuing.Where(i =>
                i.Trip.Path == trip.Trip.Path)));
        // Entries with a trip path appear only inside TripDays. They stay out of the schedule and
        // the thoughts.
        var entriesOnly = entries.Where(e => e.TripPath is null).ToList();

        Schedule.Clear();
        foreach (var placed in entriesOnly.Where(e => Plans.SectionOf(e.Entry.Kind) == "schedule"))
            Schedule.Add(Item(placed));

        Thoughts.Clear();
        foreach (var placed in entriesOnly.Where(e => Plans.SectionOf(e.Entry.Kind) == "thoughts"))
            Thoughts.Add(Item(placed));

        ScheduleBands.Clear();
        if (Schedule.Count > 0)
        {
            // The first band has no title and holds the entries with no start time. After it comes
            // one band for every DayBand value, in enum order, each holding the timed entries that
            // BandOf puts there. Every band is added even when it is empty, but only if the
            // schedule has at least one entry.
            ScheduleBands.Add(new ScheduleBand(null,
                [.. Schedule.Where(e => e.Entry.Start.Length == 0)]));
            foreach (var band in Enum.GetValues<DayBand>())
                ScheduleBands.Add(new ScheduleBand(Loc.T($"plan.band.{band}"),
                    [.. Schedule.Where(e =>
                        e.Entry.Start.Length > 0 && DayBands.BandOf(e.Entry.Start) == band)])
                { IsLunch = band == DayBand.Lunch });
        }

        Tasks.Clear();
        // The day view passes includeDone as true, so done tasks show too, after the open ones.
        foreach (var task in await TasksAsync(db, Day, Day, true))
            Tasks.Add(TaskItemOf(task));

        Deadlines.Clear();
        // Only a "goal" kind gets the goal label; every other kind is labelled as a project.
        foreach (var row in PeriodItems.Deadlines((await Stores.ParaAsync(db)).Board, Day, Day))
            Deadlines.Add(new DeadlineRow(row.Title,
                Loc.T($"plan.deadline.{(row.Kind == "goal" ? DeadlineKind.Goal : DeadlineKind.Project)}"), row.Path));

        Money.Clear();
        // MoneyRowsAsync returns an empty list when the shopping and finance modules are both
        // hidden.
        foreach (var row in await MoneyRowsAsync(db, Day, Day)) Money.Add(row);

        Occasions.Clear();
        foreach (var item in Trail.Engine.People.Occasions.Between(await Stores.ContactsAsync(db), Day, Day))
            Occasions.Add(new OccasionRow(item.Contact, CalendarPublisher.OccasionTitle(item)));

        // Matches on both uid and space, because the same uid can occur in more than one space. If
        // nothing matches, the selection becomes null.
        Selected = Schedule.Concat(Thoughts).FirstOrDefault(e => e.Uid == keep && e.Space == keepSpace);
        IsDayToday = Day == AppServices.Today;
        HasDayRest = Thoughts.Count > 0 || Deadlines.Count > 0 || Money.Count > 0 || Occasions.Count > 0;
        HasDayMain = Schedule.Count > 0 || Tasks.Count > 0;
        // The note loads before IsEmptyDay is set, because the note's text also counts as content.
        await LoadPeriodNoteAsync(db, "day", Day);
        IsEmptyDay = TripDays.Count == 0 && Schedule.Count == 0 && Thoughts.Count == 0 && Tasks.Count == 0
            && !HasDayRest && !PeriodNote.HasText;
    }

    private async Task LoadWeekAsync(TrailDb db)
    {
        // The week always runs Monday to Sunday around Day, whatever weekday Day is.
        var monday = StartOfWeek(Date(Day));
        var sunday = monday.AddDays(6);
        // The week number is the ISO week of the Monday.
        Heading = Loc.T("plan.weekHeading",
            ISOWeek.GetWeekOfYear(monday.ToDateTime(TimeOnly.MinValue)),
            Formats.DayMonth(Iso(monday)), Formats.DayMonth(Iso(sunday)));

        // Entries are read from one day before Monday to one day after Sunday. SpanRuns can then
        // see runs that cross either edge, while the day columns use only the entries inside the
        // week.
        var around = await CalendarReads.EntriesAsync(db, Iso(monday.AddDays(-1)), Iso(sunday.AddDays(1)), false);
        var entries = around.Where(e => string.CompareOrdinal(e.Entry.Day, Iso(monday)) >= 0
            && string.CompareOrdinal(e.Entry.Day, Iso(sunday)) <= 0).ToList();
        // The week leaves out done tasks.
        var tasks = await TasksAsync(db, Iso(monday), Iso(sunday), false);

        Week.Clear();
        for (var day = monday; day <= sunday; day = day.AddDays(1))
        {
            var iso = Iso(day);
            var dayEntries = entries.Where(e => e.Entry.Day == iso).ToList();

            // Each day gets all its entries, its entries that are not bars, and the tasks placed
            // on it.
            Week.Add(new WeekDay(iso, Formats.DayShort(iso), iso == AppServices.Today,
                [.. dayEntries.Select(Item)],
                [.. dayEntries.Where(e => !IsBar(e)).Select(Item)],
                [.. tasks.Where(t => PlacedOn(t.Task) == iso).Select(TaskItemOf)]));
        }

        WeekLanes.Clear();
        // The bars are worked out from every entry that was read, edge days included, for the week
        // that starts on this Monday.
        foreach (var lane in Lanes(SpanRuns.Week(Runs(around), monday), around))
            WeekLanes.Add(lane);

        // The week's note is keyed by its Monday.
        await LoadPeriodNoteAsync(db, "week", Iso(monday));
    }

    private async Task LoadYearAsync(TrailDb db)
    {
        var year = Date(Day).Year;
        // The year view shows no period note, so the note is cleared.
        Heading = year.ToString(CultureInfo.InvariantCulture);
        PeriodNote.Clear();

        // D4 pads the year, so these bounds have the same fixed width as every other day string.
        var from = $"{year:D4}-01-01";
        var to = $"{year:D4}-12-31";
        // The days that hold something, from the four things a day can hold.
        var marked = new HashSet<string>(StringComparer.Ordinal);
        // Day-level period rows whose first day falls inside the year.
        marked.UnionWith(await db.Periods.AsNoTracking()
            .Where(p => p.Level == "day" && string.Compare(p.FirstDay, from) >= 0
                && string.Compare(p.FirstDay, to) <= 0).Select(p => p.FirstDay).ToListAsync());
        marked.UnionWith((await CalendarReads.EntriesAsync(db, from, to, true)).Select(e => e.Entry.Day));
        // Tasks count only by their own Day. Tasks without one are dropped by OfType.
        marked.UnionWith((await CalendarReads.TasksAsync(db)).Select(t => t.Task.Day).OfType<string>()
            .Where(d => string.CompareOrdinal(d, from) >= 0 && string.CompareOrdinal(d, to) <= 0));
        // Notes whose title is exactly ten characters long, the length of a day string, and which
        // sort inside the year.
        marked.UnionWith(await db.Notes.AsNoTracking()
            .Where(n => n.Title.Length == 10 && string.Compare(n.Title, from) >= 0
                && string.Compare(n.Title, to) <= 0).Select(n => n.Title).ToListAsync());

        YearWeekdays.Clear();
        // Any Monday would give the same names; this one is the Monday of the week of January 1.
        // Each name keeps only its first letter.
        var monday = StartOfWeek(new DateOnly(year, 1, 1));
        for (var i = 0; i < 7; i++)
            YearWeekdays.Add(Formats.Weekday(monday.AddDays(i)).Substring(0, 1));

        YearMonths.Clear();
        var today = AppServices.Today;
        // Each month gets 42 cells, six weeks, starting at the Monday on or before its 1st. Six
        // rows are needed because a 31-day month that starts on a Sunday takes 6 leading cells
        // plus 31 days, which is 37 cells, more than five rows hold. Cells outside the month have
        // no label and are never marked as today or as holding something.
        for (var month = 1; month <= 12; month++)
        {
            var first = new DateOnly(year, month, 1);
            var start = StartOfWeek(first);
            var cells = new List<YearDay>();
            for (var day = start; cells.Count < 42; day = day.AddDays(1))
            {
                var iso = Iso(day);
                var own = day.Month == month;
                cells.Add(new YearDay(iso, own ? day.Day.ToString(CultureInfo.InvariantCulture) : "",
                    own, own && iso == today, own && marked.Contains(iso)));
            }

            // A month is flagged current when today's yyyy-MM prefix matches its first day.
            YearMonths.Add(new YearMonth(Iso(first), Formats.MonthName(first),
                today.StartsWith(Iso(first).Substring(0, 7), StringComparison.Ordinal), cells));
        }
    }

    private async Task LoadPeriodNoteAsync(TrailDb db, string level, string firstDay)
    {
        // The note's path comes from the matching period row, if one exists.
        var path = await db.Periods.AsNoTracking()
            .Where(p => p.Level == level && p.FirstDay == firstDay)
            .Select(p => p.Path).FirstOrDefaultAsync();
        // Only day-level notes fall back to a note titled with the day. Without either, the path
        // stays null and PeriodNote still loads with it.
        if (path is null && level == "day") // a note titled with the day itself
            path = await db.Notes.AsNoTracking().Where(n => n.Title == firstDay).Select(n => n.Path).FirstOrDefaultAsync();
        await PeriodNote.LoadAsync(db, NoteText.AboutPeriod(level, firstDay), path, Heading);
    }

    private async Task LoadMonthAsync(TrailDb db)
    {
        var day = Date(Day);
        var first = new DateOnly(day.Year, day.Month, 1);
        // The month is taken from Day; the day within the month does not matter.
        Heading = Formats.MonthYear(first);
        await LoadPeriodNoteAsync(db, "month", Iso(first));
        var start = StartOfWeek(first);
        // The grid ends on the Sunday of the week that holds the month's last day. For example, a
        // month that ends on a Tuesday runs on to the following Sunday. Start is a Monday and end
        // is a Sunday, so the grid always holds a whole number of weeks.
        var end = StartOfWeek(first.AddMonths(1).AddDays(-1)).AddDays(6);

        // The weekday names, from the grid's first day on.
        Weekdays.Clear();
        // The grid starts on a Monday, so the names run Monday to Sunday.
        for (var i = 0; i < 7; i++)
            Weekdays.Add(Formats.Weekday(start.AddDays(i)));

        // Only the schedule, read a day beyond either edge of the grid.
        var around = (await CalendarReads.EntriesAsync(db, Iso(start.AddDays(-1)), Iso(end.AddDays(1)), true))
            .Where(e => Plans.SectionOf(e.Entry.Kind) == "schedule").ToList();
        // Bars come from every schedule entry that was read. The cells list only the entries that
        // are not bars.
        var runs = Runs(around);
        var entries = around.Where(e => !IsBar(e)).ToList();
        var tasks = await TasksAsync(db, Iso(start), Iso(end), false);
        var board = (await Stores.ParaAsync(db)).Board;
        var deadlines = PeriodItems.Deadlines(board, Iso(start), Iso(end));
        // Payments are only counted in the cells; they are never listed here.
        var spend = await SpendAsync(db, Iso(start), Iso(end));

        MonthWeeks.Clear();
        var cells = new List<MonthCell>();
        for (var d = start; d <= end; d = d.AddDays(1))
        {
            var iso = Iso(d);
            var dayEntries = entries.Where(e => e.Entry.Day == iso).Select(Item).ToList();
            var marks = new List<string>();
            var dayTasks = tasks.Count(x => PlacedOn(x.Task) == iso);
            // Counts use the ".one" key for exactly one and the plain key otherwise. Each kind
            // with a count above zero adds one mark.
            if (dayTasks > 0) marks.Add(dayTasks == 1 ? Loc.T("plan.countTasks.one", dayTasks) : Loc.T("plan.countTasks", dayTasks));
            var dayDeadlines = deadlines.Count(x => x.Deadline == iso);
            if (dayDeadlines > 0) marks.Add(dayDeadlines == 1 ? Loc.T("plan.countDeadlines.one", dayDeadlines) : Loc.T("plan.countDeadlines", dayDeadlines));
            var dayMoney = spend.Count(x => x.Date == iso);
            if (dayMoney > 0) marks.Add(dayMoney == 1 ? Loc.T("plan.countMoney.one", dayMoney) : Loc.T("plan.countMoney", dayMoney));

            // A cell lists at most three entries, each showing its start time, or a bullet when it
            // has none. For example, five entries show three lines and "+2".
            cells.Add(new MonthCell(iso, d.Day.ToString(CultureInfo.InvariantCulture),
                d.Month == first.Month, iso == AppServices.Today,
                [.. dayEntries.Take(3).Select(e =>
                    new MonthLine(e.Entry.Start.Length > 0 ? e.Entry.Start : "•", e.Text, e.IsDeclined, e.Color))],
                dayEntries.Count > 3 ? $"+{dayEntries.Count - 3}" : null,
                marks.Count > 0 ? string.Join(" · ", marks) : null));

            // Every seventh cell closes a week row. That week's bars are worked out from its
            // Monday, six days before d, and a fresh list starts for the next week.
            if (cells.Count != 7) continue;
            MonthWeeks.Add(new MonthWeek(cells, Lanes(SpanRuns.Week(runs, d.AddDays(-6)), around)));
            cells = new List<MonthCell>();
        }

        // Month is computed from MonthWeeks and raises nothing by itself, so its change is raised
        // once after the rebuild.
        OnPropertyChanged(nameof(Month));
    }

    private void FillStrip()
    {
        // The chip whose day equals Day is marked selected, and today's chip is flagged.
        var monday = StartOfWeek(Date(Day));
        Strip.Clear();
        for (var i = 0; i < 7; i++)
        {
            var d = monday.AddDays(i);
            var iso = Iso(d);
            Strip.Add(new DayChip(iso, Formats.Weekday(d), d.Day.ToString(CultureInfo.InvariantCulture), iso == AppServices.Today)
            {
                IsSelected = iso == Day,
            });
        }
    }

    /// <summary>Every payment of the period from the shown money modules.</summary>
    private static async Task<IReadOnlyList<PeriodSpend>> SpendAsync(TrailDb db, string from, string to)
    {
        // The same money records as the day view, reduced to dated payments that are only counted
        // in the month cells.
        var (purchases, bills, recurring) = await MoneyOfAsync(db);
        var today = DateOnly.ParseExact(AppServices.Today, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return PeriodItems.Payments(
            PeriodItems.Spend(purchases.Select(p => p.Record), bills.Select(b => b.Record),
                recurring.Select(r => r.Record), from, to, today),
            bills.Select(b => b.Record), today);
    }

    /// <summary>Everything the plan's money section lists, with pages and tones already worked out.</summary>
    private static async Task<IReadOnlyList<MoneyDayRow>> MoneyRowsAsync(TrailDb db, string from, string to)
    {
        var (purchases, bills, recurring) = await MoneyOfAsync(db);
        // Paths are keyed by record reference, not by value, so two records with equal contents
        // each keep their own path.
        var paths = new Dictionary<object, string>(ReferenceEqualityComparer.Instance);
        foreach (var p in purchases) paths[p.Record] = p.Path;
        foreach (var b in bills) paths[b.Record] = b.Path;
        foreach (var r in recurring) paths[r.Record] = r.Path;

        var today = DateOnly.ParseExact(AppServices.Today, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return [.. PeriodItems.Spend(purchases.Select(p => p.Record), bills.Select(b => b.Record),
                recurring.Select(r => r.Record), from, to, today)
            .Select(item =>
            {
                // The date and the category label are joined by " - ". Empty parts are dropped, so
                // a row without a category shows the date alone.
                var when = string.Join(" - ", new[] { Formats.Date(item.Date), item.Category is null ? "" : Categories.Label(item.Category) }
                    .Where(x => x.Length > 0));
                // Only bills have a status; purchases and recurring costs have none.
                var status = item.Record is Bill b ? Bills.StatusOf(b, today) : (BillStatus?)null;
                // A bill entered for payment shows "entered" instead of its own status and is not
                // flagged overdue even when late. The paid flag follows the status alone.
                return new MoneyDayRow(item.Kind, paths[item.Record], item.Title, when,
                    Formats.Money(item.Amount, item.Currency),
                    item.Record is Bill open && Bills.IsEnteredForPayment(open, today)
                        ? Loc.T("money.statusEntered") : status is null ? null : Loc.T("billStatus." + status),
                    status == BillStatus.Overdue && !(item.Record is Bill overdueBill && Bills.IsEnteredForPayment(overdueBill, today)),
                    status == BillStatus.Paid,
                    KindLabel(item, purchases));
            })];
    }

    /// <summary>A bill that settles a purchase says so; any other payment is named by its kind.</summary>
    private static string KindLabel(PeriodSpend item, List<Stored<Purchase>> purchases) =>
        item.Record is Bill bill && purchases.Any(p => Bills.Settles(bill, p.Record))
            ? Loc.T("plan.billOfPurchase")
            : Loc.T($"plan.moneyKind.{item.Kind}");

    private static async Task<(List<Stored<Purchase>> Purchases, List<Stored<Bill>> Bills, List<Stored<RecurringCost>> Recurring)>
        MoneyOfAsync(TrailDb db)
    {
        // Each list is empty when its module is hidden. Purchases combine stored purchases with
        // meal purchases, and bills and recurring costs both depend on the finance module.
        var purchases = ShownModules.IsShown(Module.Shopping)
            ? [.. await Stores.PurchasesAsync(db), .. await SpaceReads.MealPurchasesAsync(db)]
            : new List<Stored<Purchase>>();
        var bills = ShownModules.IsShown(Module.Finance)
            ? [.. await Stores.BillsAsync(db)]
            : new List<Stored<Bill>>();
        var recurring = ShownModules.IsShown(Module.Finance)
            ? [.. await Stores.RecurringAsync(db)]
            : new List<Stored<RecurringCost>>();
        return (purchases, bills, recurring);
    }

    /// <summary>The tasks placed within the range, open ones first, then by priority; done ones only when asked for.</summary>
    private static async Task<List<(TaskLine Task, Workspace Space)>> TasksAsync(
        TrailDb db, string from, string to, bool includeDone)
    {
        // A null day is never in range. The bounds are inclusive, and the ISO strings are compared
        // ordinally.
        bool InRange(string? day) => day is not null
            && string.CompareOrdinal(day, from) >= 0 && string.CompareOrdinal(day, to) <= 0;
        // Open tasks come before done ones, then lower priority ranks first. OrderBy keeps the
        // read order among ties.
        return (await CalendarReads.TasksAsync(db))
            .Where(t => InRange(PlacedOn(t.Task)))
            .Where(t => includeDone || t.Task.IsOpen)
            .OrderBy(t => t.Task.IsOpen ? 0 : 1).ThenBy(t => TaskList.PriorityRank(t.Task))
            .ToList();
    }

    /// <summary>The day a task's own list places it under: its given day, its date, or the page it lives on.</summary>
    internal static string? PlacedOn(TaskLine task) => PlanCopy.PlacedOn(task);

    /// <summary>An entry as the plan shows it, with its space, calendar and trip.</summary>
    private static EntryItem Item(PlacedEntry placed) =>
        new(placed.Entry, EntryView.Of(placed.Entry)) { Space = placed.Space,
            Calendar = placed.Calendar,
            TripPath = placed.TripPath };

    /// <summary>
    /// The note is "leaves" on the departure day and "returns" on the return day. Any other day
    /// gets its number counted from departure: two days after departure is day 3. A trip with no
    /// departure date gets no note.
    /// </summary>
    private static PlanTripDay TripDayOf(PlannedTripDay day, IEnumerable<PlannedTripItem> continuing)
    {
        var trip = day.Trip;
        var departure = Itinerary.DatePart(trip.Departure);
        var ret = Itinerary.DatePart(trip.Return);
        var note = day.Day == departure ? Loc.T("plan.tripLeaves")
            : day.Day == ret ? Loc.T("plan.tripReturns")
            : departure is null ? null : Loc.T("plan.tripDay", Date(day.Day).DayNumber - Date(departure).DayNumber + 1);
        // Every trip day takes its colour from the trips calendar. Continuing lines show no time,
        // and the day's lines with empty text are dropped.
        return new PlanTripDay(trip.Path, trip.Title, note, CalendarReads.TripsCalendar(false).Color, [
            .. continuing.Select(i => new PlanTripLine(null, i.Line.Text, LineDetail(i.Line))),
            .. day.Lines.Where(l => l.Text.Length > 0).Select(l =>
                new PlanTripLine(l.Time, l.Text, LineDetail(l))),
        ]);
    }

    /// <summary>
    /// The night and arrival labels, the end date and the detail are joined by " · ". A line with
    /// none of them gives null.
    /// </summary>
    private static string? LineDetail(ItineraryLine line)
    {
        var parts = new List<string>();
        if (line.Kind == ItineraryLineKind.Night) parts.Add(Loc.T("plan.tripNight"));
        if (line.Kind == ItineraryLineKind.Arrival) parts.Add(Loc.T("plan.tripArrival"));
        if (line.UntilDate is { } until) parts.Add(Loc.T("plan.tripUntil", Formats.DayMonth(until)));
        if (!string.IsNullOrWhiteSpace(line.Detail)) parts.Add(Formats.PlainLinks(line.Detail));
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    private static IReadOnlyList<SpanRun> Runs(IReadOnlyList<PlacedEntry> entries)
    {
        // Calendar uids are mapped by entry reference and passed to SpanRuns as the group of each
        // run; Lanes later uses that group to look up the colour.
        var calendars = new Dictionary<PeriodEntry, string>(ReferenceEqualityComparer.Instance);
        foreach (var placed in entries)
            if (placed.Calendar is { } calendar) calendars[placed.Entry] = calendar.Uid.ToString();
        // Trip items take part only when they are stays. Plain entries always take part.
        return SpanRuns.Runs(entries.Where(e => e.TripItem is null || e.TripItem.IsStay).Select(e => e.Entry),
            e => calendars.GetValueOrDefault(e));
    }

    /// <summary>A stay brackets its days, so it reads as a bar beside the calendar-space's own bookings.</summary>
    private static bool IsBar(PlacedEntry placed) =>
        placed.TripItem is { } item ? item.IsStay
            : SpanRuns.IsDaySpan(placed.Entry) && placed.Entry.Text.Trim().Length > 0;

    /// <summary>
    /// Bars are grouped by lane number and ordered upward. A bar takes its calendar's colour when
    /// its group is a known uid string, and null otherwise.
    /// </summary>
    private static IReadOnlyList<SpanLane> Lanes(IReadOnlyList<SpanBar> bars, IReadOnlyList<PlacedEntry> entries)
    {
        var colors = entries.Where(e => e.Calendar is not null).Select(e => e.Calendar!)
            .DistinctBy(c => c.Uid).ToDictionary(c => c.Uid.ToString(), c => c.Color);
        return bars.GroupBy(b => b.Lane).OrderBy(g => g.Key).Select(g => new SpanLane([
            .. g.Select(b => new SpanBarView(b.Day, b.Text, b.Column, b.Length,
                b.FromBefore, b.GoesOn, b.IsDeclined,
                b.Group is not null && colors.TryGetValue(b.Group, out var c) ? c : null)),
        ])).ToList();
    }

    /// <summary>The task list, grouped.</summary>
    public ObservableCollection<TaskGroupView> TaskGroups { get; } = new();

    /// <summary>The chips above the task list.</summary>
    public ObservableCollection<TaskSpaceChoice> TaskSpaces { get; } = new();

    /// <summary>What the priority picker can choose: any, every priority, then no mark.</summary>
    public IReadOnlyList<TaskPriorityChoice> TaskPriorities { get; } =
        [new TaskPriorityChoice(null, Loc.T("plan.tasksAnyPriority")),
         .. Enum.GetValues<TaskPriorityKind>().Select(p =>
             new TaskPriorityChoice(p.ToString().ToLowerInvariant(), Loc.T($"priority.{p}"))),
         new TaskPriorityChoice("none", Loc.T("plan.tasksNoPriority"))];

    /// <summary>
    /// Changing it raises the three IsShowing flags. The Show*Tasks commands call FillTasks after
    /// setting it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsShowingOpen), nameof(IsShowingDone), nameof(IsShowingAll))]
    private TaskShow taskShow = TaskShow.Open;

    public bool IsShowingOpen => TaskShow == TaskShow.Open;

    public bool IsShowingDone => TaskShow == TaskShow.Done;

    public bool IsShowingAll => TaskShow == TaskShow.All;

    /// <summary>A done group shows at most this many tasks and names how many more it holds.</summary>
    public const int DoneShown = 200;

    /// <summary>Every task of the space, open or not, from every place it is written.</summary>
    private List<(TaskLine Task, Workspace Space)> _allTasks = [];

    [ObservableProperty]
    private string taskSearch = "";

    [ObservableProperty] private TaskSpaceChoice? taskSpace;
    [ObservableProperty] private TaskPriorityChoice? taskPriority;

    /// <summary>The chips change, so the list might too.</summary>
    partial void OnTaskSearchChanged(string value) => FillTasks();
    partial void OnTaskSpaceChanged(TaskSpaceChoice? value) => FillTasks();
    partial void OnTaskPriorityChanged(TaskPriorityChoice? value) => FillTasks();

    /// <summary>False for a single space or before the tasks arrive: no chips to show.</summary>
    [ObservableProperty]
    private bool hasTaskSpaces;
    /// <summary>
    /// True when the current filters leave no group at all.
    /// </summary>
    [ObservableProperty]
    private bool hasNoTasks;

    /// <summary>How many tasks are open and how many are done.</summary>
    [ObservableProperty]
    private string taskCount = "";

    /// <summary>Shows what is still to do.</summary>
    [RelayCommand]
    private void ShowOpenTasks() { TaskShow = TaskShow.Open; FillTasks(); }

    /// <summary>Shows what is done.</summary>
    [RelayCommand]
    private void ShowDoneTasks() { TaskShow = TaskShow.Done; FillTasks(); }

    /// <summary>
    /// Shows open and done tasks together.
    /// </summary>
    [RelayCommand]
    private void ShowAllTasks() { TaskShow = TaskShow.All; FillTasks(); }

    /// <summary>Reads every task and fills the space chips.</summary>
    private async Task LoadTasksAsync(TrailDb db)
    {
        Heading = Loc.T("plan.tasks");

        PeriodNote.Clear();
        _allTasks = await CalendarReads.TasksAsync(db);

        // The chosen space is kept so the same chip stays chosen after a reload. If that space is
        // gone, the "every space" chip is chosen.
        var keep = TaskSpace?.Space;
        var spaces = _allTasks.Select(t => t.Space).Distinct().ToList();
        TaskSpaces.Clear();
        // The "every space" chip has a null space and always comes first, so TaskSpaces[0] always
        // exists.
        TaskSpaces.Add(new TaskSpaceChoice(null, Loc.T("plan.tasksEverySpace")));
        foreach (var space in spaces) TaskSpaces.Add(new TaskSpaceChoice(space, CalendarReads.SpaceName(space)));
        HasTaskSpaces = spaces.Count > 1;
        TaskSpace = TaskSpaces.FirstOrDefault(c => c.Space == keep) ?? TaskSpaces[0];
        // The priority chip is set only the first time; after that the user's choice stays.
        TaskPriority ??= TaskPriorities[0];

        // Setting TaskSpace fills the list only when its value changes, so this call rebuilds it
        // in every case.
        FillTasks();
    }

    /// <summary>Rebuilds the groups from the read tasks and the current chips, with no disk.</summary>
    private void FillTasks()
    {
        // Other modes skip the work; the next task load fills the list.
        if (Mode != PlanMode.Tasks) return;

        var today = AppServices.Today;
        // Counted over every task, not the filtered ones, so space names stay on the rows while
        // the space chip changes.
        var severalSpaces = _allTasks.Select(t => t.Space).Distinct().Count() > 1;
        // A null chosen space lets every task through.
        var groups = TaskList.Build(
            _allTasks.Where(t => TaskSpace?.Space is not { } chosen || t.Space == chosen),
            t => t.Task, today, TaskShow, TaskSearch, TaskPriority?.Value);

        TaskGroups.Clear();
        foreach (var group in groups)
        {
            // Only the done group is capped; other groups show every task.
            var shown = group.Group == TaskGroup.Done && group.Items.Count > DoneShown
                ? group.Items.Take(DoneShown) : group.Items;
            var items = shown.Select(t => ListItemOf(t, group.Group, severalSpaces)).ToList();
            // The title counts every task of the group, including any left out by the cap.
            TaskGroups.Add(new TaskGroupView(group.Group,
                $"{GroupTitle(group.Group)} ({group.Items.Count})", items,
                group.Items.Count > items.Count ? Loc.T("plan.tasksMore", group.Items.Count - items.Count) : null));
        }

        HasNoTasks = TaskGroups.Count == 0;
        var open = _allTasks.Count(t => t.Task.IsOpen);
        // The count covers every task, whatever the filters and search.
        TaskCount = Loc.T("plan.tasksCount", open, _allTasks.Count - open);
    }

    private static string GroupTitle(TaskGroup group) => group switch
    {
        TaskGroup.Late => Loc.T("plan.tasksLate"),
        TaskGroup.Today => Loc.T("plan.tasksToday"),
        TaskGroup.Upcoming => Loc.T("plan.tasksUpcoming"),
        TaskGroup.Undated => Loc.T("plan.tasksUndated"),
        _ => Loc.T("plan.tasksDone"),
    };

    /// <summary>A list row, naming its space and page where that helps.</summary>
    private TaskItem ListItemOf((TaskLine Task, Workspace Space) task, TaskGroup group, bool severalSpaces)
    {
        // Late tasks are marked in their view. Done tasks show when they were finished instead of
        // their date.
        var view = TaskViews.Of(task.Task, group == TaskGroup.Late);
        if (group == TaskGroup.Done) view = view with { When = TaskViews.Finished(task.Task) };
        // The page name is shown only for tasks that have no day but live on a page.
        var page = task.Task.Day is null && task.Task.Path.Length > 0 ? Path.GetFileNameWithoutExtension(task.Task.Path) : null;
        var trail = string.Join(" · ", new[]
        {
            severalSpaces ? CalendarReads.SpaceName(task.Space) : null, page,
        }.OfType<string>());
        // A row gets the tick callback only when its space is editable and the licence allows
        // writing the plan. Otherwise the row cannot be ticked.
        return new TaskItem(task.Task, view, task.Space.CanEdit && Licences.MayWrite(Module.Plan) ? TickAsync : null)
        {
            Space = task.Space,
            Where = trail.Length > 0 ? trail : null,
        };
    }

    /// <summary>A day or week row, tickable where its space may be written.</summary>
    private TaskItem TaskItemOf((TaskLine Task, Workspace Space) task) =>
        new(task.Task, TaskViews.Of(task.Task, false), task.Space.CanEdit && Licences.MayWrite(Module.Plan) ? TickAsync : null)
        {
            Space = task.Space,
        };

    /// <summary>
    /// The change is written to the task's own space. With no writer, nothing changes and nothing
    /// is raised.
    /// </summary>
    private async Task TickAsync(TaskItem item, bool done)
    {
        await using var db = item.Space.OpenDb();
        var writer = item.Space.WriterFor(db);
        if (writer is null) return;
        if (done)
            await TaskTicking.DoneAsync(db, writer, item.Task, AppServices.Today);
        else
            await writer.EditAsync("task", item.Task.Uid,
                new Dictionary<string, JsonElement>
                {
                    ["status"] = JsonSerializer.SerializeToElement("todo"),
                    ["done"] = JsonSerializer.SerializeToElement((string?)null),
                });
        // Only the task list and its count are read again here; the groups are rebuilt at the next
        // FillTasks.
        if (Mode == PlanMode.Tasks) await ReadTasksAgainAsync();
        Changed?.Invoke();
    }

    private async Task ReadTasksAgainAsync()
    {
        await using var db = AppServices.OpenDb();
        _allTasks = await CalendarReads.TasksAsync(db);
        var open = _allTasks.Count(t => t.Task.IsOpen);
        TaskCount = Loc.T("plan.tasksCount", open, _allTasks.Count - open);
    }

    /// <summary>Raised after the plan's records changed.</summary>
    public event Action? Changed;

    /// <summary>Opens a day, or a week or month given by a "week:" or "month:" key.</summary>
    public Task GoToAsync(string key)
    {
        // "week:" and "month:" keys pick that mode. Any other key is taken as a day, and only its
        // first ten characters are kept as Day.
        var (mode, day) = key.StartsWith("week:", StringComparison.Ordinal) ? (PlanMode.Week, key.Substring(5))
            : key.StartsWith("month:", StringComparison.Ordinal) ? (PlanMode.Month, key.Substring(6)) : (PlanMode.Day, key);
        Day = day.Substring(0, 10);
        // Setting Mode does not load; the load comes after both values are set.
        Mode = mode;
        return LoadAsync();
    }

    [RelayCommand]
    private Task ShowDayAsync() => SwitchAsync(PlanMode.Day);

    [RelayCommand]
    private Task ShowWeekAsync() => SwitchAsync(PlanMode.Week);

    [RelayCommand]
    private Task ShowMonthAsync() => SwitchAsync(PlanMode.Month);

    [RelayCommand]
    private Task ShowYearAsync() => SwitchAsync(PlanMode.Year);

    [RelayCommand]
    private Task ShowTasksAsync() => SwitchAsync(PlanMode.Tasks);

    [RelayCommand]
    private Task OpenMonthAsync(string? firstDay)
    {
        if (firstDay is null) return Task.CompletedTask;
        Day = firstDay;
        // The month of the given first day is opened in month mode.
        return SwitchAsync(PlanMode.Month);
    }

    private Task SwitchAsync(PlanMode mode)
    {
        // Day is kept, so switching modes stays around the same day.
        Mode = mode;
        return LoadAsync();
    }

    [RelayCommand]
    private Task OpenDayAsync(string? day) => day is null ? Task.CompletedTask : GoToAsync(day);

    [RelayCommand]
    private Task PreviousAsync() => MoveAsync(-1);

    [RelayCommand]
    private Task NextAsync() => MoveAsync(1);

    /// <summary>When the plan is on the day that was today, it moves on to the new today.</summary>
    public void FollowToday(string previous, string today)
    {
        // Nothing reloads here; the new day shows at the next load.
        if (Day == previous) Day = today;
    }

    /// <summary>Today again, even when already on it, so the sidebar's button always lands home.</summary>
    [RelayCommand]
    private Task TodayAsync()
    {
        // Loads even when Day is already today, so the button always refreshes the view.
        Day = AppServices.Today;
        return LoadAsync();
    }

    private Task MoveAsync(int step)
    {
        // The task list has no period, so the arrows do nothing there.
        if (Mode == PlanMode.Tasks) return Task.CompletedTask; // the task list has no period to move through
        var day = Date(Day);
        // DateOnly clamps to the end of a month: the 31st moved by one month into a 30-day month
        // becomes the 30th, and February 29 moved by a year becomes February 28.
        Day = Iso(Mode switch
        {
            PlanMode.Week => day.AddDays(7 * step),
            PlanMode.Month => day.AddMonths(step),
            PlanMode.Year => day.AddYears(step),
            _ => day.AddDays(step),
        });
        return LoadAsync();
    }

    [RelayCommand]
    private async Task AddAsync()
    {
        // Read-only users cannot add anything.
        if (!CanEdit) return; // a space the user cannot change sits read-only
        await Editor.OpenNewAsync(Day);
    }

    [RelayCommand]
    private async Task EditAsync(EntryItem? item)
    {
        if (item is null || !CanEdit) return;
        await Editor.OpenEntryAsync(item.Entry, item.Space ?? AppServices.Private, item.Calendar);
    }

    [RelayCommand]
    private async Task EditTaskAsync(TaskItem? item)
    {
        if (item is null || !CanEdit) return;
        await Editor.OpenTaskAsync(item.Task, item.Space);
    }

    [RelayCommand]
    private async Task ImportCalendarAsync()
    {
        if (!CanEdit) return;
        // Importing needs edit rights. The import opens on the shown day.
        await Calendar.OpenAsync(Day);
    }

    /// <summary>
    /// Managing calendars needs no edit right.
    /// </summary>
    [RelayCommand]
    private Task ManageCalendarsAsync() => Calendars.OpenAsync();

    /// <summary>
    /// Accepts only the exact yyyy-MM-dd form; any other string throws a FormatException.
    /// </summary>
    internal static DateOnly Date(string iso) => DateOnly.ParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture);

    internal static string Iso(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// DayOfWeek counts Sunday as 0, so the shift gives each day's distance back to Monday. Sunday:
    /// (0 + 6) % 7 = 6, six days back. Wednesday: (3 + 6) % 7 = 2, two days back.
    /// </summary>
    internal static DateOnly StartOfWeek(DateOnly day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
}
