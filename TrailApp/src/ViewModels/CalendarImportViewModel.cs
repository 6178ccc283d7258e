using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Calendar;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// Import a calendar file (.ics): read a range of it, preview what it would bring in, bring it in.
/// The last import is remembered, so the preview compares against it, and a copy of each imported
/// file is kept per source.
/// </summary>
public partial class CalendarImportViewModel : ViewModelBase
{
    public CalendarImportViewModel(Func<Task> imported)
    {
        _imported = imported;
    }

    private readonly Func<Task> _imported;

    public ObservableCollection<ImportPreviewLine> Lines { get; } = new();

    /// <summary>
    /// The calendars that can be written to. A read-only one cannot be chosen.
    /// </summary>
    public ObservableCollection<CalendarChoice> Calendars { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNoCalendar))]
    public partial CalendarChoice? Target { get; set; }

    public bool HasCalendars => Calendars.Count > 0;

    public bool HasNoCalendar => Target is null;

    /// <summary>Where the file comes from — set by the owner; without it the choosing does nothing.</summary>
    public IFolderPicker? Picker { get; set; }

    [ObservableProperty]
    public partial bool IsOpen { get; set; }

    [ObservableProperty]
    public partial string File { get; set; } = "";

    /// <summary>
    /// Where it comes from, by name — also what names the folder its imported files are kept in.
    /// </summary>
    [ObservableProperty]
    public partial string Source { get; set; } = "";

    /// <summary>
    /// Whose calendar entries are read from the file.
    /// </summary>
    [ObservableProperty]
    public partial string Email { get; set; } = "";

    /// <summary>
    /// The range that is read.
    /// </summary>
    [ObservableProperty]
    public partial DateTime? From { get; set; }

    [ObservableProperty]
    public partial DateTime? To { get; set; }

    [ObservableProperty]
    public partial string Summary { get; set; } = "";

    /// <summary>What went wrong, when something did — an absent file is the simplest of it.</summary>
    [ObservableProperty]
    public partial string Message { get; set; } = "";

    [ObservableProperty]
    public partial bool CanImport { get; set; }

    // Changing the file, the calendar, the address or the range changes the plan: what has been
    // previewed no longer fits and is thrown away.
    partial void OnTargetChanged(CalendarChoice? value)
    {
        // Clearing the choice leaves the source and the address untouched.
        if (value is null) return;
        Source = value.Calendar.Name;
        // A calendar without an address of its own keeps whatever address is already typed in.
        if (value.Calendar.Calendar.Email.Length > 0)
            Email = value.Calendar.Calendar.Email;
        Stale();
    }

    partial void OnFileChanged(string value) => Stale();

    partial void OnEmailChanged(string value) => Stale();

    partial void OnFromChanged(DateTime? value) => Stale();

    partial void OnToChanged(DateTime? value) => Stale();

    private IReadOnlyList<ImportLine> _plan = Array.Empty<ImportLine>();

    /// <summary>The file's text as last read — what the archive keeps.</summary>
    private string _text = "";

    /// <summary>What has just been read, in full — kept for the history the import leaves behind.</summary>
    private IReadOnlyList<CalendarOccurrence> _now = Array.Empty<CalendarOccurrence>();

    private void Stale()
    {
        // When there is nothing to throw away, the summary is left as it is, so merely setting
        // fields while opening shows no stale notice.
        if (_plan.Count == 0 && Lines.Count == 0) return;
        _plan = Array.Empty<ImportLine>();
        Lines.Clear();
        CanImport = false;
        Summary = Loc.T("calendar.stale");
    }

    /// <summary>
    /// Open it on a day's page: the range is the following four weeks from the start of its week,
    /// the address and the source are what was last imported, and the calendars that can be written
    /// to are read again.
    /// </summary>
    public async Task OpenAsync(string day)
    {
        var settings = AppSettings.Load();
        Email = settings.CalendarEmail;
        Source = settings.CalendarSource;

        Calendars.Clear();
        foreach (var calendar in await CalendarReads.CalendarsAsync())
        {
            if (calendar.Space.CanEdit)
                Calendars.Add(new CalendarChoice(calendar));
        }
        OnPropertyChanged(nameof(HasCalendars));
        // The saved default is matched by the Uid's text, the same form written back into the
        // settings after an import. If it is not among the editable calendars, the first one is
        // chosen. With no calendars at all, nothing is chosen.
        Target = Calendars.FirstOrDefault(c => c.Calendar.Uid.ToString() == settings.DefaultCalendar)
            ?? Calendars.FirstOrDefault();

        var start = PlanViewModel.StartOfWeek(PlanViewModel.Date(day));
        From = start.ToDateTime(TimeOnly.MinValue);
        // The range is four whole weeks: the start of the week plus 27 days is the last day of the
        // fourth week, so 28 days are read in all.
        To = start.AddDays(27).ToDateTime(TimeOnly.MinValue);
        // Clearing the file also clears the preview, but the lines are cleared here in any case,
        // for when nothing had been previewed.
        Summary = Message = File = "";
        Lines.Clear();
        CanImport = false;
        IsOpen = true;
    }

    /// <summary>Who is asked: the chosen calendar's own space, or the private one.</summary>
    private Workspace Space => Target?.Calendar.Space ?? AppServices.Private;

    [RelayCommand]
    private void Close() => IsOpen = false;

    [RelayCommand]
    private async Task ChooseFileAsync()
    {
        if ((Picker ?? AppServices.Picker) is not { } picker) return;
        var file = await picker.PickFileAsync(Loc.T("calendar.pickTitle"), "*.ics");
        if (file is null) return;
        File = file;
        // The first pick names the source — after that it does not change itself when another
        // file is read.
        if (Source.Length == 0)
            Source = Path.GetFileNameWithoutExtension(file);
        // Without an address, the owner written in the file is taken.
        if (Email.Trim().Length == 0)
        {
            try
            {
                var text = await System.IO.File.ReadAllTextAsync(file);
                Email = CalendarImport.Owner(text) ?? "";
            }
            // Not readable — the preview will say so.
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        await PreviewAsync();
    }

    [RelayCommand]
    private async Task PreviewAsync()
    {
        Message = "";
        Lines.Clear();
        CanImport = false;
        // Without a file and both ends of the range, nothing is read and nothing can be imported.
        if (File.Trim().Length == 0 || From is null || To is null) return;
        try
        {
            // This is the text that is archived after an import, so the archive holds what was
            // previewed, not what the file holds later.
            _text = await System.IO.File.ReadAllTextAsync(File.Trim());
            var from = Iso(From.Value);
            var to = Iso(To.Value);
            var zone = TimeZoneInfo.Local.Id;
            var now = CalendarImport.Read(_text, from, to, zone, Email);
            // What the file itself marks as cancelled goes into the plan as well.
            var cancelled = CalendarImport.Cancelled(_text, from, to, zone);

            await using var db = Space.OpenDb();
            // Whose calendar the import goes to is recorded there: what it last brought in, therefore.
            var target = (await Trail.Data.Calendars.CalendarsAsync(db)).FirstOrDefault(c => c.Uid == Target?.Calendar.Uid);
            var lastImport = target?.LastImport;
            // What was imported before answers first — without it, the latest archived file of
            // this source.
            var previous = lastImport is not null
                ? CalendarIntake.Overlap(lastImport, from, to)
                : Previous(from, to, zone);
            // This is set only once the file has been read without error, so a failed preview
            // leaves the earlier history in place.
            _now = now;
            // What is already there, what has been taken away compared to last time, and what was
            // already part of another import.
            var plan = await CalendarIntake.PlanAsync(
                db, target?.Uid, now, previous, cancelled);
            _plan = plan;
            foreach (var line in plan)
            {
                // Unchanged lines are counted in the summary but not listed.
                if (line.Status == ImportStatus.Unchanged) continue;
                var occurrence = line.Occurrence;
                var shown = occurrence.Start.Length > 0
                    ? Formats.DayShort(occurrence.Day) + "  " + occurrence.Start
                    : Formats.DayShort(occurrence.Day);
                Lines.Add(new ImportPreviewLine(
                    line, Loc.T($"calendar.status.{line.Status}"), shown, occurrence.Text,
                    line.Status == ImportStatus.Added));
            }
            Summary = Loc.T("calendar.summary",
                plan.Count(l => l.Status == ImportStatus.Added),
                plan.Count(l => l.Status == ImportStatus.Changed),
                plan.Count(l => l.Status == ImportStatus.Cancelled),
                plan.Count(l => l.Status == ImportStatus.Taken),
                plan.Count(l => l.Status == ImportStatus.Unchanged),
                plan.Count(l => l.Status == ImportStatus.Imported),
                plan.Count(l => l.Status == ImportStatus.NotYours));
            // Importing is offered only when at least one line would do something.
            CanImport = plan.Any(l => l.Status != ImportStatus.Unchanged);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or ArgumentException)
        {
            Message = Loc.T("calendar.failed", e.Message);
        }
    }

    [RelayCommand]
    private async Task ImportAsync()
    {
        // The space is asked for again here: the chosen calendar might have changed between
        // opening and importing.
        var space = Space;
        var calendar = Target?.Calendar.Uid;
        await using (var db = space.OpenDb())
        {
            var writer = space.WriterFor(db);
            // Without a writer, nothing is written or archived, the settings stay as they were and
            // the dialog stays open.
            if (writer is null) return;
            await CalendarIntake.WriteAsync(writer, _plan, calendar, Source);
            if (calendar is { } uid)
            {
                // The calendar records what it last brought in and from whose address.
                await writer.EditAsync("calendar", uid, new Dictionary<string, JsonElement>
                {
                    ["lastImport"] = Trail.Data.Calendars.History(Iso(From!.Value), Iso(To!.Value), _now),
                    ["email"] = Json(Email.Trim()),
                });
            }
        }
        // The archive is kept where it can be asked again — the file itself may be where the
        // picker left it, gone or changed later.
        Archive();
        // The trimmed values are taken here so the settings store the same text that was written
        // to the calendar.
        var email = Email.Trim();
        var source = Source.Trim();
        AppSettings.Update(settings =>
        {
            settings.CalendarEmail = email;
            settings.CalendarSource = source;
            if (calendar is { } uid) settings.DefaultCalendar = uid.ToString();
        });
        IsOpen = false;
        // The owner is told only after the dialog has closed and everything has been written.
        await _imported();
    }

    /// <summary>The folder the files of this source are kept in — one per source.</summary>
    private string Folder => Path.Combine(AppServices.AppFolder, "calendar", Slug(Source));

    private void Archive()
    {
        Directory.CreateDirectory(Folder);
        // The name must keep the form From_To_stamp with exactly two underscores, because Previous
        // splits it on '_' and ignores every file that does not give three parts. The stamp is
        // fixed width, yyyyMMddHHmmss, so ordering it as plain text is also ordering it by time.
        var name = $"{Iso(From!.Value)}_{Iso(To!.Value)}_{DateTime.UtcNow:yyyyMMddHHmmss}.ics";
        System.IO.File.WriteAllText(System.IO.Path.Combine(Folder, name), _text);
    }

    /// <summary>
    /// What was brought in before — the latest file kept for this source, read for the part of
    /// its range that was asked for this time. Nothing kept, nothing to say.
    /// </summary>
    private IReadOnlyList<CalendarOccurrence> Previous(string from, string to, string zone)
    {
        if (Source.Trim().Length == 0 || !Directory.Exists(Folder)) return Array.Empty<CalendarOccurrence>();
        // The latest kept file is the one whose stamp sorts last. Names that do not split into
        // three parts are skipped rather than failing.
        var last = Directory.EnumerateFiles(Folder, "*.ics").Order(StringComparer.Ordinal)
            .Select(file => (file, ranges: Path.GetFileNameWithoutExtension(file).Split('_')))
            .Where(f => f.ranges.Length == 3)
            .OrderBy(f => f.ranges[2], StringComparer.Ordinal)
            .LastOrDefault();
        if (last.file is null) return Array.Empty<CalendarOccurrence>();
        // Only the part both ranges share.
        var lo = string.CompareOrdinal(last.ranges[0], from) > 0 ? last.ranges[0] : from;
        var hi = string.CompareOrdinal(last.ranges[1], to) < 0 ? last.ranges[1] : to;
        // When the ranges do not meet at all, for example a kept range that ends before the asked
        // range starts, the start comes after the end and there is nothing to compare against.
        if (string.CompareOrdinal(lo, hi) > 0) return Array.Empty<CalendarOccurrence>();
        // Read with the present address.
        return CalendarImport.Read(System.IO.File.ReadAllText(last.file), lo, hi, zone, Email);
    }

    /// <summary>
    /// The name as it goes into a folder's name — slashes and the like become dashes; nothing at
    /// all left means `calendar`.
    /// </summary>
    private static string Slug(string source)
    {
        // Anything not a letter or digit becomes a dash, and dashes at either end are dropped, so
        // "Work/Team" gives "Work-Team". A name made only of such characters gives "calendar".
        var slug = new string(source.Trim().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        return slug.Length > 0 ? slug : "calendar";
    }

    private static JsonElement Json<T>(T value) => JsonSerializer.SerializeToElement(value);

    /// <summary>A date as it goes everywhere in this program.</summary>
    private static string Iso(DateTime day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
