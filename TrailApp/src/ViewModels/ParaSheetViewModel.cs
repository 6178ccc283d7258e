/*
 * Drives the edit pane for one area, goal, project or resource record, whether new or existing.
 * OpenNewAsync and OpenAsync both call Reset first, which raises _loading, rebuilds the area and
 * goal pick lists from the board and blanks every field. OpenAsync then fills the fields from the
 * row and its note and snapshots them with Fields into _before. Both open methods finish by
 * clearing _loading and setting IsOpen. Save checks the title, builds the same field map again and
 * passes both maps to Writes.SaveAsync, renaming through ParaRenaming when the title changed.
 * Archive, delete and task commands write at once through a writer for a freshly opened database.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Para;
using Trail.Engine.Plan;
using Trail.Engine.Text;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

public partial class ParaSheetViewModel : EditSheet
{
    /// <summary>
    /// Awaited after Save, ToggleArchive and Delete have closed the pane.
    /// </summary>
    private readonly Func<Task> _saved;
    /// <summary>
    /// A project's goal titles after the first, in order. The sheet edits only the first goal, and
    /// Fields appends these after it so they survive a save.
    /// </summary>
    private IReadOnlyList<string> _otherGoals = Array.Empty<string>();
    /// <summary>
    /// Titles of every row of the same family on the board, archived ones included. Save uses them
    /// to refuse a title that is already taken.
    /// </summary>
    private IReadOnlyList<string> _titles = Array.Empty<string>();
    /// <summary>
    /// The title as loaded, or empty for a new row. Save compares the trimmed TitleText against it
    /// to detect a rename.
    /// </summary>
    private string _original = "";

    /// <summary>What each editable field held when the pane opened.</summary>
    private IReadOnlyDictionary<string, JsonElement>? _before;
    /// <summary>
    /// True from Reset until an open method has set every field. While it is set, OnStatusChanged
    /// leaves the dates alone, so loading a status cannot move them.
    /// </summary>
    private bool _loading;

    public ParaSheetViewModel(Func<Task> saved)
    {
        _saved = saved;
        Pictures = new PictureEditor();
        Priorities = new ObservableCollection<ParaPriorityChoice>();
        AreaChoices = new ObservableCollection<ParaChoice>();
        GoalChoices = new ObservableCollection<ParaChoice>();
        Statuses = ParaWords.Statuses;
        Tasks = new ObservableCollection<ProjectTaskRow>();
        Note = new NoteTextViewModel();
    }

    public PictureEditor Pictures { get; }

    /// <summary>Notes, files and any link, with its own insert buttons.</summary>
    [ObservableProperty] public partial RecordDocuments? Documents { get; set; }

    public ObservableCollection<ParaPriorityChoice> Priorities { get; }
    public ObservableCollection<ParaChoice> AreaChoices { get; }
    public ObservableCollection<ParaChoice> GoalChoices { get; }
    public IReadOnlyList<StatusChoice> Statuses { get; }
    /// <summary>
    /// Changes to this list are written immediately by AddTask and TickAsync, not through Save.
    /// </summary>
    [NotAnEdit] public ObservableCollection<ProjectTaskRow> Tasks { get; }

    /// <summary>A new record has no history to keep, so there is no Inbox item to make.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowsTasks))] public partial bool IsNew { get; set; } = true;

    [ObservableProperty] public partial string Heading { get; set; } = "";

    /// <summary>The row's id, when it has one; a project is read by its title.</summary>
    [ObservableProperty] public partial Guid? Uid { get; set; }

    /// <summary>Which sheet this is — its own fields and words.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasStatus), nameof(HasArea), nameof(IsProject),
        nameof(IsResource), nameof(DoneLabel), nameof(ShowsTasks))] public partial ParaFamily Family { get; set; }

    /// <summary>Status and dates — an area and a resource have none.</summary>
    public bool HasStatus => Family is ParaFamily.Goal or ParaFamily.Project;

    /// <summary>A project or goal belongs to an area; an area and a resource do not.</summary>
    public bool HasArea => Family != ParaFamily.Area;

    public bool IsProject => Family == ParaFamily.Project;
    public bool IsResource => Family == ParaFamily.Resource;

    /// <summary>"Achieved" for a goal, "Completed" for the rest.</summary>
    public string DoneLabel => Family == ParaFamily.Goal ? Loc.T("para.achievedOn") : Loc.T("para.completedOn");

    [ObservableProperty] public partial string TitleText { get; set; } = "";

    [ObservableProperty] public partial ParaPriorityChoice? Priority { get; set; }

    /// <summary>The area the record belongs to.</summary>
    [ObservableProperty] public partial ParaChoice? Area { get; set; }

    /// <summary>The goal a project is chiefly about; the rest are kept as written.</summary>
    [ObservableProperty] public partial ParaChoice? Goal { get; set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(DoneLabel))] public partial StatusChoice? Status { get; set; }

    [ObservableProperty] public partial DateTime? Deadline { get; set; }

    [ObservableProperty] public partial DateTime? DoneDate { get; set; }

    [ObservableProperty] public partial DateTime? ClosedDate { get; set; }

    [ObservableProperty] public partial string Summary { get; set; } = "";

    /// <summary>The note's one prose field, opened on its anchor.</summary>
    public NoteTextViewModel Note { get; }

    [ObservableProperty] public partial string Topic { get; set; } = "";

    /// <summary>Where a resource came from — a URL or a book.</summary>
    [ObservableProperty] public partial string Source { get; set; } = "";

    [ObservableProperty] public partial string Tags { get; set; } = "";

    [ObservableProperty] public partial bool IsArchived { get; set; }

    /// <summary>The project's tasks, done from here.</summary>
    [ObservableProperty] public partial string NewTask { get; set; } = "";

    [ObservableProperty] public partial string Message { get; set; } = "";

    /// <summary>A goal beyond the chosen one; said, and kept on save.</summary>
    [ObservableProperty] public partial string OtherGoals { get; set; } = "";

    /// <summary>
    /// Only a saved project shows tasks, since AddTask needs a Uid to link a task to.
    /// </summary>
    public bool ShowsTasks => IsProject && !IsNew;

    /// <summary>The store a family lives in.</summary>
    public static string EntityOf(ParaFamily family) => family switch
    {
        ParaFamily.Area => "area",
        ParaFamily.Goal => "goal",
        ParaFamily.Project => "project",
        _ => "resource",
    };

    /// <summary>A new row of <paramref name="family"/>, filed where the worksheet put it.</summary>
    public Task OpenNewAsync(ParaFamily family, ParaBoard board)
    {
        // A null uid makes IsNew true and leaves _before null.
        Reset(family, board, null);
        Pictures.Show(null, null, () => PictureFolders.For(null, family.ToString().ToLowerInvariant()));
        Heading = Loc.T($"paraNew.{family}");
        // New rows start at NotStarted; _loading is still true, so the dates stay empty.
        Status = Statuses.First(s => s.Status == ParaStatus.NotStarted);
        Priorities.Clear();
        // With no current value given, the first choice becomes the default.
        foreach (var choice in ParaWords.Priorities(null))
            Priorities.Add(choice);
        Priority = Priorities[0];
        // Cleared only after every field is set.
        _loading = false;
        IsOpen = true;
        return Task.CompletedTask;
    }

    /// <summary>An existing row, fetched with its note for what the board's lines do not carry.</summary>
    public async Task OpenAsync(ParaRow row, ParaBoard board, IReadOnlyList<TaskLine> tasks)
    {
        Reset(row.Family, board, row.Uid);
        Heading = Loc.T($"paraFamily.{row.Family}") + ": " + row.Title;
        // _original is kept so Save can tell whether the title was changed.
        TitleText = _original = row.Title;
        IsArchived = row.Archived;
        // The connection is used only for the summary, note text and documents, and it is disposed
        // before the note's fields are copied.
        await using (var db = AppServices.OpenDb())
        {
            Summary = await Stores.ParaSummaryAsync(db, row.Path);
            await Note.LoadAsync(db, NoteText.AboutRecord(row.Uid), row.Path, Heading);
            string about = AttachedDocuments.About(row.Family.ToString().ToLowerInvariant(), row.Uid);
            string folder = AttachedDocuments.ParaFolder(row.Family.ToString().ToLowerInvariant(), row.Title);
            // Documents are editable only when the app can edit and the licence allows writing to
            // the Para module.
            Documents = new RecordDocuments(about, folder, await AttachedDocuments.OfAsync(db, about),
                AppServices.CanEdit && Licences.MayWrite(Module.Para));
        }
        // Any row that is not an area, goal or project is cast to ResourceRow, so another row type
        // would throw InvalidCastException.
        IParaNote note = row switch
        {
            AreaNode a => a.Area.Note,
            GoalNode g => g.Goal.Note,
            ProjectRow pr => pr.Project.Note,
            _ => ((ResourceRow)row).Resource.Note,
        };
        Priorities.Clear();
        foreach (var choice in ParaWords.Priorities(note.Priority))
            Priorities.Add(choice);
        Priority = Priorities.FirstOrDefault(c => c.Value == note.Priority) ?? Priorities[0];
        Pictures.Show(note.Image, null, () => PictureFolders.For(row.Path, row.Family.ToString().ToLowerInvariant()));
        switch (row)
        {
            case GoalNode g:
                // AreaOf appends the title as a choice when it is not among the unarchived areas,
                // so an archived area still shows as selected.
                Area = AreaOf(g.Goal.Note.AreaTitle);
                Status = Statuses.First(s => s.Status == g.Goal.Note.Status);
                Deadline = Writes.Day(g.Goal.Note.Deadline);
                DoneDate = Writes.Day(g.Goal.Note.Achieved);
                ClosedDate = Writes.Day(g.Goal.Note.Closed);
                break;
            case ProjectRow pr:
                var n = pr.Project.Note;
                Area = AreaOf(n.AreaTitle);
                // Selects the first goal title, adding it as a choice if missing, or the "none"
                // entry when the project has no goals.
                Goal = n.GoalTitles.Count > 0 ? ChoiceOf(GoalChoices, n.GoalTitles[0]) : GoalChoices[0];
                _otherGoals = [.. n.GoalTitles.Skip(1)];
                // For example, goal titles A, B, C select A as the goal, keep [B, C] in
                // _otherGoals and name "B, C" in the message.
                OtherGoals = _otherGoals.Count == 0 ? "" : Loc.T("para.otherGoals", string.Join(", ", _otherGoals));
                Status = Statuses.First(s => s.Status == n.Status);
                Deadline = Writes.Day(n.Deadline);
                DoneDate = Writes.Day(n.Completed);
                ClosedDate = Writes.Day(n.Closed);
                // The caller's task lines are narrowed to those about this project's title.
                foreach (var task in ProjectTasks.TasksAbout(tasks, pr.Title))
                    Tasks.Add(new ProjectTaskRow(task, TitleText, TickAsync));
                break;
            case ResourceRow r:
                var rn = r.Resource.Note;
                Area = AreaOf(rn.AreaTitle);
                Topic = rn.Topic ?? "";
                Source = rn.Source ?? "";
                // Joined with ", "; Fields splits on commas and trims, so unedited tags come back
                // as the same list.
                Tags = string.Join(", ", rn.Tags);
                break;
        }
        // Taken after all fields are set, so it equals what Fields returns if nothing is edited.
        _before = Fields();
        _loading = false;
        IsOpen = true;
    }

    private void Reset(ParaFamily family, ParaBoard board, Guid? uid)
    {
        // Set first, so the status assignments that follow do not change the dates.
        _loading = true;
        Documents = null;
        Family = family;
        Uid = uid;
        IsNew = uid is null;
        _before = null;
        _otherGoals = Array.Empty<string>();
        // Includes archived rows, so a new or renamed record cannot reuse an archived title.
        _titles = family switch
        {
            ParaFamily.Area => [.. board.Areas.Select(a => a.Title)],
            ParaFamily.Goal => [.. board.Goals.Select(g => g.Title)],
            ParaFamily.Project => [.. board.Projects.Select(p => p.Title)],
            _ => [.. board.Resources.Select(r => r.Title)],
        };
        // Only unarchived areas and goals are offered, in the board's priority order (goals then
        // by deadline).
        List<ParaArea> areas = board.Areas.Where(a => !a.Archived).ToList();
        areas.Sort(ParaBoard.ByPriority);
        List<ParaGoal> goals = board.Goals.Where(g => !g.Archived).ToList();
        goals.Sort(ParaBoard.ByPriorityThenDeadline);
        Fill(AreaChoices, areas.Select(a => a.Title));
        Fill(GoalChoices, goals.Select(g => g.Title));
        Tasks.Clear();
        Note.Clear();
        OtherGoals = _original = Message = NewTask = Tags = Source = Topic = Summary = TitleText = "";
        // Entry 0 is always Fill's "none" entry, so both lists are never empty here.
        Area = AreaChoices[0];
        Goal = GoalChoices[0];
        Deadline = DoneDate = ClosedDate = null;
        IsArchived = false;
    }

    /// <summary>
    /// Rebuilds a pick list whose first entry has an empty value and means no choice.
    /// </summary>
    private static void Fill(ObservableCollection<ParaChoice> target, IEnumerable<string> titles)
    {
        target.Clear();
        target.Add(new ParaChoice("", Loc.T("para.none")));
        foreach (string title in titles)
            target.Add(new ParaChoice(title, title));
    }

    private static ParaChoice ChoiceOf(ObservableCollection<ParaChoice> choices, string title)
    {
        // An empty title selects the "none" entry.
        if (string.IsNullOrEmpty(title))
            return choices[0];
        // Matching goes through CaseFold.TitlesMatch, so a title that differs only in the way it
        // folds reuses the existing choice.
        var choice = choices.FirstOrDefault(c => CaseFold.TitlesMatch(c.Value, title));
        if (choice is not null)
            return choice;
        // An unknown title is appended, so the loaded value stays selectable and is written back
        // unchanged.
        var added = new ParaChoice(title, title);
        choices.Add(added);
        return added;
    }

    private ParaChoice AreaOf(string title) => ChoiceOf(AreaChoices, title);

    /// <summary>Every field the sheet shows, as the worksheet names it.</summary>
    private Dictionary<string, JsonElement> Fields()
    {
        // Keys are the worksheet's field paths. One method builds both the snapshot and the
        // changes, so the two maps line up key by key.
        var fields = new Dictionary<string, JsonElement>
        {
            ["note.priority"] = Writes.Json(Priority?.Value),
            ["note.image"] = Pictures.HeroJson(),
            // Always written, so blanking the box clears it.
            ["summary"] = Writes.Json(Summary.Trim()),
        };
        if (HasArea)
            fields["note.areaTitle"] = Writes.Json(Writes.Blank(Area?.Value));
        if (HasStatus)
        {
            // A missing status writes the word for the enum's default value.
            fields["note.status"] = Writes.Json(ParaStatuses.Word(Status?.Status ?? default));
            fields["note.deadline"] = Writes.Json(Writes.Iso(Deadline));
            // A goal stores its done date as achieved and a project as completed, matching how
            // OpenAsync reads them back.
            fields[Family == ParaFamily.Goal ? "note.achieved" : "note.completed"] =
                Writes.Json(Writes.Iso(DoneDate));
            fields["note.closed"] = Writes.Json(Writes.Iso(ClosedDate));
        }
        if (IsProject)
        {
            string? goal = Writes.Blank(Goal?.Value);
            // When Writes.Blank yields null, only the other goals are written. Otherwise the
            // chosen goal leads: goal A with others [B, C] gives [A, B, C].
            fields["note.goalTitles"] = Writes.Json(goal is null
                ? _otherGoals
                : new[] { goal }.Concat(_otherGoals).ToArray());
        }
        if (IsResource)
        {
            fields["note.topic"] = Writes.Json(Writes.Blank(Topic));
            fields["note.source"] = Writes.Json(Writes.Blank(Source));
            // For example, "a, ,b," gives ["a", "b"], because empty pieces are dropped after
            // trimming.
            fields["note.tags"] = Writes.Json<IReadOnlyList<string>>([.. Tags.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0)]);
        }
        return fields;
    }

    [RelayCommand]
    private void Cancel() => Unsaved.Leave();

    [RelayCommand]
    private async Task Save()
    {
        string title = TitleText.Trim();
        // Only an existing row can be renamed. The comparison is exact, so a change of case alone
        // counts as a rename.
        bool renamed = !IsNew && title != _original;
        if (IsNew || renamed)
        {
            if (title.Length == 0)
            {
                Message = Loc.T("para.needsTitle");
                return;
            }
            // A title that CaseFold matches to the original skips the taken check, so renaming
            // "Garden" to "garden" does not collide with its own entry in _titles.
            if (!CaseFold.TitlesMatch(title, _original) && _titles.Any(t => CaseFold.TitlesMatch(t, title)))
            {
                Message = Loc.T("para.titleTaken");
                return;
            }
        }
        Dictionary<string, JsonElement> changes = Fields();
        // A new row gets its title added, and an empty summary is dropped rather than written.
        if (IsNew)
        {
            changes["title"] = Writes.Json(title);
            if (Summary.Trim().Length == 0)
                changes.Remove("summary");
        }
        await using (var db = AppServices.OpenDb())
        {
            // Without a writer the method returns, and the pane stays open.
            if (AppServices.WriterFor(db) is not { } writer)
                return;
            await Writes.SaveAsync(writer, EntityOf(Family), Uid, _before!, changes);
            // The rename runs after the fields are saved, on the same connection and writer.
            if (renamed && Uid is { } uid)
                await ParaRenaming.RenameAsync(db, writer, Family, uid, _original, title,
                    AppServices.AttachmentsRoot);
        }
        // The pane closes before the callback is awaited.
        IsOpen = false;
        await _saved();
    }

    /// <summary>Archives or un-archives a record.</summary>
    public static async Task ArchiveAsync(ParaFamily family, Guid uid, bool archive)
    {
        await using var db = AppServices.OpenDb();
        if (AppServices.WriterFor(db) is not { } writer)
            return;
        // Archiving sets the flag and stamps the note with today; un-archiving writes a null date.
        await writer.EditAsync(EntityOf(family), uid, new Dictionary<string, JsonElement>
        {
            ["archived"] = Writes.Json(archive),
            ["note.archived"] = Writes.Json(archive ? AppServices.Today : null),
        });
    }

    [RelayCommand]
    private async Task ToggleArchive()
    {
        if (Uid is not { } uid)
            return;
        // Flips the current state. ArchiveAsync opens its own connection.
        await ArchiveAsync(Family, uid, !IsArchived);
        IsOpen = false;
        await _saved();
    }

    [RelayCommand]
    private async Task Delete()
    {
        // A new row has nothing stored to delete.
        if (Uid is not { } uid)
            return;
        await using (var db = AppServices.OpenDb())
        {
            if (AppServices.WriterFor(db) is not { } writer)
                return;
            await writer.DeleteAsync(EntityOf(Family), uid);
        }
        IsOpen = false;
        await _saved();
    }

    /// <summary>A task of the project, with the title written as the worksheet does.</summary>
    [RelayCommand]
    private async Task AddTask()
    {
        string text = NewTask.Trim();
        // Needs a stored row, because the task links to it by id.
        if (text.Length == 0 || Uid is null)
            return;
        string title = TitleText.Trim();
        await using var db = AppServices.OpenDb();
        if (AppServices.WriterFor(db) is not { } writer)
            return;
        var rows = await Stores.ParaAsync(db);
        // Looks up the path whose id is this row's Uid. A missing entry gives a null Key, and the
        // link then carries no parent.
        string? parent = rows.Ids.FirstOrDefault(p => p.Value == Uid).Key;
        Guid uid = await writer.AddAsync("task", new Dictionary<string, JsonElement>
        {
            ["text"] = Writes.Json(text + " [[" + title + "]]"),
            ["day"] = Writes.Json(AppServices.Today),
            ["links"] = Writes.Json(new[] { new { title, parent = parent is null ? null : new { path = parent } } }),
        });
        // Re-reads the stored tasks to get the new line as saved. First throws if the uid is not
        // found.
        TaskLine task = (await Stores.TasksAsync(db)).First(t => t.Uid == uid);
        Tasks.Add(new ProjectTaskRow(task, TitleText, TickAsync));
        NewTask = "";
    }

    /// <summary>Ticks a task from here; one badged done becomes the next copy.</summary>
    private async Task TickAsync(TaskLine task)
    {
        // Stays null unless DoneAsync returns the uid of a new copy.
        TaskLine? next = null;
        await using (var db = AppServices.OpenDb())
        {
            if (AppServices.WriterFor(db) is not { } writer)
                return;
            if (await TaskTicking.DoneAsync(db, writer, task, AppServices.Today) is { } uid)
                next = (await Stores.TasksAsync(db)).FirstOrDefault(t => t.Uid == uid);
        }
        // The ticked row is removed, and the next copy, if one was made, takes its place.
        if (Tasks.FirstOrDefault(t => t.Task.Uid == task.Uid) is { } row)
        {
            int at = Tasks.IndexOf(row);
            Tasks.RemoveAt(at);
            if (next is not null)
                Tasks.Insert(at, new ProjectTaskRow(next, TitleText, TickAsync));
        }
    }

    /// <summary>Clears the message when the title changes.</summary>
    partial void OnTitleTextChanged(string value) => Message = "";

    /// <summary>Reaching or leaving done tells the dates to follow; only a change the user made.</summary>
    partial void OnStatusChanged(StatusChoice? oldValue, StatusChoice? newValue)
    {
        // Ignores changes made while loading and any change to or from a null choice.
        if (_loading || oldValue?.Status is not { } before || newValue?.Status is not { } after)
            return;
        // Dates are passed as ISO strings and converted back to days afterwards.
        var dates = StatusDates.DatesAfterStatus(new StatusDates(Writes.Iso(DoneDate), Writes.Iso(ClosedDate)),
            before, after, AppServices.Today);
        DoneDate = Writes.Day(dates.Done);
        ClosedDate = Writes.Day(dates.Closed);
    }
}
