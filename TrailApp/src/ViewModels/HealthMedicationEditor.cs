using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Health;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>The editor for a medicine — new or existing — in the sheet that opens over the Health list.
/// `Read()` turns the open form into a medicine: the name needed; the times; the days — every day, the
/// weekdays ticked, or every N days from a date; and the dates it starts and ends. An as-needed one has no
/// times and no reminder.</summary>
public partial class HealthMedicationEditor : EditSheet
{
    private readonly HealthViewModel _page;
    private Medication? _before;

    /// <summary>Sets the page this edits for, the day rules to choose from, the weekday abbreviations in
    /// the display culture, and an every-N of 2.</summary>
    public HealthMedicationEditor(HealthViewModel page)
    {
        _page = page;
        DaysChoices = new[]
        {
            new HealthChoice("daily", Loc.T("health.days.daily")),
            new HealthChoice("weekdays", Loc.T("health.days.weekdays")),
            new HealthChoice("every", Loc.T("health.days.everyChoice"))
        };
        // AbbreviatedDayNames starts at Sunday, so i % 7 over 1..7 gives Monday through Saturday
        // and then index 0, Sunday, last, matching the Monday-first order of the checkboxes.
        WeekdayNames = Enumerable.Range(1, 7)
            .Select(i => Loc.Culture.DateTimeFormat.AbbreviatedDayNames[i % 7])
            .ToArray();
        EveryDays = "2";
    }

    /// <summary>The medicine's id — empty when it is new.</summary>
    [NotAnEdit]
    public Guid? Id { get; private set; }

    /// <summary>Whether it is a new medicine or an existing one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Heading))]
    [property: NotAnEdit]
    private bool _isNew;

    /// <summary>The medicine's name.</summary>
    [ObservableProperty]
    private string _name = "";

    /// <summary>The strength — empty when there is none.</summary>
    [ObservableProperty]
    private string _strength = "";

    /// <summary>The dose taken at a time — empty when there is none.</summary>
    [ObservableProperty]
    private string _dose = "";

    /// <summary>The times as typed; a new one starts as 08:00.</summary>
    [ObservableProperty]
    private string _times = "";

    /// <summary>The chosen day rule — every day, the ticked weekdays, or every N days from a date.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsWeekdays), nameof(IsEvery))]
    private HealthChoice? _daysChoice;

    /// <summary>Whether the choice is the weekdays, and the days' checkboxes are to appear.</summary>
    public bool IsWeekdays => DaysChoice?.Key == "weekdays";

    /// <summary>Whether the choice is "every N days from a date", and the N and the date are to appear.</summary>
    public bool IsEvery => DaysChoice?.Key == "every";

    /// <summary>The day rules to pick from — every day, the weekdays, and every N days.</summary>
    public IReadOnlyList<HealthChoice> DaysChoices { get; }

    /// <summary>Whether Monday is among the days to be taken, where the weekdays are chosen.</summary>
    [ObservableProperty]
    private bool _monday;

    /// <summary>Whether Tuesday is among the days to be taken, where the weekdays are chosen.</summary>
    [ObservableProperty]
    private bool _tuesday;

    /// <summary>Whether Wednesday is among the days to be taken, where the weekdays are chosen.</summary>
    [ObservableProperty]
    private bool _wednesday;

    /// <summary>Whether Thursday is among the days to be taken, where the weekdays are chosen.</summary>
    [ObservableProperty]
    private bool _thursday;

    /// <summary>Whether Friday is among the days to be taken, where the weekdays are chosen.</summary>
    [ObservableProperty]
    private bool _friday;

    /// <summary>Whether Saturday is among the days to be taken, where the weekdays are chosen.</summary>
    [ObservableProperty]
    private bool _saturday;

    /// <summary>Whether Sunday is among the days to be taken, where the weekdays are chosen.</summary>
    [ObservableProperty]
    private bool _sunday;

    /// <summary>The weekday abbreviations, Monday first, from the display culture's calendar.</summary>
    public string[] WeekdayNames { get; }

    /// <summary>How many days apart the medicine is to be taken, where the rule is "every N days"; "2" by default.</summary>
    [ObservableProperty]
    private string _everyDays;

    /// <summary>The day it starts, which the rule "every N days" counts from; a new one opens as today.</summary>
    [ObservableProperty]
    private DateTime? _from;

    /// <summary>The day it ends — empty when it does not.</summary>
    [ObservableProperty]
    private DateTime? _until;

    /// <summary>Whether it is taken when it is needed, on no times.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsScheduled))]
    private bool _asNeeded;

    /// <summary>Whether it is taken on a schedule — not an as-needed one.</summary>
    public bool IsScheduled => !AsNeeded;

    /// <summary>Whether to remind when it is due.</summary>
    [ObservableProperty]
    private bool _remind;

    /// <summary>What it is for — empty when there is nothing.</summary>
    [ObservableProperty]
    private string _purpose = "";

    /// <summary>Who prescribed it — empty when there is nothing.</summary>
    [ObservableProperty]
    private string _prescribedBy = "";

    /// <summary>Note and interactions — empty when there is nothing.</summary>
    [ObservableProperty]
    private string _note = "";

    /// <summary>What is wrong, shown above Save.</summary>
    [ObservableProperty]
    [property: NotAnEdit]
    private string _message = "";

    /// <summary>Whether the question whether to delete the medicine is shown.</summary>
    [ObservableProperty]
    [property: NotAnEdit]
    private bool _isConfirmingDelete;

    /// <summary>The sheet's heading.</summary>
    public string Heading => IsNew ? Loc.T("health.medication.new") : Loc.T("health.medication.title");

    /// <summary>Opens a new medicine — daily at 08:00 from today, with a reminder.</summary>
    public void OpenNew(string today)
    {
        Id = null;
        _before = null;
        IsNew = true;
        // The empty Guids are only placeholders; Read puts a new id in place of the first and
        // Guid.Empty for the person.
        Fill(new Medication(Guid.Empty, Guid.Empty, "", ["08:00"], "", "", "daily", today, "", false, "", "", "", true));
        IsOpen = true;
    }

    /// <summary>Opens an existing medicine for editing in the sheet.</summary>
    public void Open(Medication medication)
    {
        Id = medication.Id;
        _before = medication;
        IsNew = false;
        Fill(medication);
        IsOpen = true;
    }

    /// <summary>Fills the fields from a medicine — the weekdays it names, the N of an "every N days" rule,
    /// and its dates — and clears the message and the delete question.</summary>
    private void Fill(Medication m)
    {
        var name = m.Name;
        var strength = m.Strength;
        var dose = m.Dose;
        var times = string.Join(", ", m.Times);
        Name = name;
        Strength = strength;
        Dose = dose;
        Times = times;
        // Splitting on commas turns "mon,wed" into its day keys; for "daily" or "every:3" none of
        // the keys match, so every box comes out unticked.
        var days = m.Days.Split(',');
        // Anything that is neither "daily" nor "every:..." is taken for a weekday list, so an
        // unknown string opens as weekdays with whichever days it happens to name.
        DaysChoice = m.Days == "daily" ? DaysChoices[0]
            : m.Days.StartsWith("every:", StringComparison.Ordinal) ? DaysChoices[2]
            : DaysChoices[1];
        var mon = days.Contains("mon");
        var tue = days.Contains("tue");
        var wed = days.Contains("wed");
        var thu = days.Contains("thu");
        var fri = days.Contains("fri");
        var sat = days.Contains("sat");
        var sun = days.Contains("sun");
        Monday = mon;
        Tuesday = tue;
        Wednesday = wed;
        Thursday = thu;
        Friday = fri;
        Saturday = sat;
        Sunday = sun;
        // The text after "every:" is put back as typed and only checked at Read, so a stored value
        // outside 1 to 365 opens but cannot be saved unchanged.
        EveryDays = m.Days.StartsWith("every:", StringComparison.Ordinal)
            ? m.Days["every:".Length..] : "2";
        From = Day(m.From);
        Until = Day(m.Until);
        AsNeeded = m.AsNeeded;
        Remind = m.Remind;
        var purpose = m.Purpose;
        var prescribedBy = m.PrescribedBy;
        var note = m.Note;
        Purpose = purpose;
        PrescribedBy = prescribedBy;
        Note = note;
        // The message and the delete question are cleared so that nothing from an earlier opening
        // carries over.
        Message = "";
        IsConfirmingDelete = false;
    }

    /// <summary>The date an ISO day string names — or nothing, when it names none.</summary>
    private static DateTime? Day(string iso) =>
        DateTime.TryParseExact(iso, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>The ISO day string for a date — or empty.</summary>
    private static string Iso(DateTime? day) => day?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";

    /// <summary>Reads the form into a medicine — or the reason it cannot. The name is needed; a scheduled one
    /// needs readable times, at least one ticked weekday where the weekdays are chosen, and an N from 1 to 365
    /// and a start date where every N days is chosen; the end may not come before the start.</summary>
    public (Medication? med, string? error) Read()
    {
        var name = Name.Trim();
        if (name.Length == 0) return (null, Loc.T("health.medication.nameNeeded"));
        // An as-needed medicine keeps no times and the "daily" rule, whatever the form shows,
        // because the schedule checks below are skipped for it.
        IReadOnlyList<string> times = [];
        var days = "daily";
        if (!AsNeeded)
        {
            var parsed = Trail.Engine.Health.Medications.ParseTimes(Times);
            if (parsed is null || parsed.Count == 0)
                return (null, Loc.T("health.medication.timesUnreadable"));
            times = parsed;
            if (IsWeekdays)
            {
                // This order must match Medications.Weekdays index for index, since the filter
                // pairs each tick with the weekday at the same position.
                bool[] chosen = [Monday, Tuesday, Wednesday, Thursday, Friday, Saturday, Sunday];
                var picked = Trail.Engine.Health.Medications.Weekdays.Where((_, i) => chosen[i]).ToList();
                if (picked.Count == 0) return (null, Loc.T("health.medication.weekdaysNeeded"));
                // All seven ticked is stored as "daily", so a medicine saved this way reopens
                // under the daily choice and not as weekdays.
                days = picked.Count == 7
                    ? "daily"
                    : string.Join(",", picked);
            }
            else if (IsEvery)
            {
                var n = EveryDays.Trim();
                // NumberStyles.None accepts digits only, with no sign, spaces or separators, so
                // "+3" or "1,000" are refused here and not read as numbers.
                if (!int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out var every)
                    || every < 1 || every > 365)
                    return (null, Loc.T("health.medication.everyUnreadable"));
                if (From is null)
                    return (null, Loc.T("health.medication.fromNeeded"));
                // Every 1 day is the same as daily and is stored that way; any other N is kept as
                // "every:N", for example 3 becomes "every:3".
                days = every == 1
                    ? "daily"
                    : "every:" + every.ToString(CultureInfo.InvariantCulture);
            }
        }
        var from = Iso(From);
        var until = Iso(Until);
        // Both dates are in yyyy-MM-dd form, so comparing the strings ordinally gives the same
        // order as comparing the dates; an empty date skips the check.
        if (from.Length > 0 && until.Length > 0 && string.CompareOrdinal(until, from) < 0)
            return (null, Loc.T("health.medication.untilBeforeFrom"));
        return (new Medication(
            Id ?? Guid.CreateVersion7(),
            _before?.Person ?? Guid.Empty,
            name,
            times,
            Strength.Trim(),
            Dose.Trim(),
            days,
            from,
            until,
            AsNeeded,
            Purpose.Trim(),
            PrescribedBy.Trim(),
            Note.Trim(),
            !AsNeeded && Remind), null);
    }

    /// <summary>Hands the medicine over to the page to keep, and shows what went wrong if it could not.</summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        var (med, error) = Read();
        if (med is null)
        {
            Message = error ?? "";
            return;
        }
        // The medicine as it was opened goes along with the new one, and is null for a new
        // medicine.
        var trouble = await _page.SaveMedicationAsync(med, _before);
        // Any text coming back means the save failed, and the sheet stays open with that text
        // shown so the input is not lost.
        if (trouble is not null)
        {
            Message = trouble;
            return;
        }
        IsOpen = false;
    }

    /// <summary>Leaves the sheet without saving.</summary>
    [RelayCommand]
    private void Cancel() => Unsaved.Leave();

    /// <summary>Asks whether to delete the medicine, in place of Delete.</summary>
    [RelayCommand]
    private void AskDelete() => IsConfirmingDelete = true;

    /// <summary>Deletes the medicine and closes the sheet.</summary>
    [RelayCommand]
    private async Task DeleteAsync()
    {
        // A new medicine has no id, so there is nothing stored to delete and the sheet just
        // closes.
        if (Id is { } id) await _page.DeleteMedicationAsync(id);
        IsOpen = false;
    }
}
