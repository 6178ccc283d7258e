/*
 * Backs the health workspace screen. UnlockAsync opens the sealed space, and LoadAsync reads its
 * readings, people, medications, doses and visits into one snapshot, _opened. Fill then rebuilds
 * every bound property and collection from that snapshot together with the chosen tab and period.
 * Each write path (readings, the person, medications, dose ticks, visits, the device-health read
 * and CSV imports) checks for an open, writable space, saves through HealthData, reloads and
 * raises Changed. ReportSheet and ReportPdf turn the same snapshot into a doctor report, and the
 * replaceable Today and Now clocks feed the overview, lists, medication plan and report alike.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Health;
using Trail.Print.Sheets;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Sync;
using HealthReadings = Trail.Engine.Health.Readings;
using HealthMedications = Trail.Engine.Health.Medications;

namespace TrailApp.ViewModels;

public partial class HealthViewModel : ViewModelBase
{
    /// What Apple Health says about the person asking, when this is the
    /// device that app is for.
    public bool HasAppleHealth => Platform.DeviceHealth is { IsAvailable: true };

    /// <summary>
    /// Read from settings on every get, so nothing notices a change made through
    /// AppSettings.Update; that is why ToggleAppleAsync raises the change for ReadsApple by hand
    /// after each branch.
    /// </summary>
    public bool ReadsApple => HasAppleHealth && AppSettings.Load().HealthReadApple;

    /// <summary>
    /// True only after LoadAppleSourcesAsync found at least one source; switching reading off sets
    /// it back to false along with the list.
    /// </summary>
    [ObservableProperty] private bool hasAppleSources;
    [ObservableProperty] private string appleStatus = "";
    /// <summary>
    /// Guards ReadAppleAsync against a second run while one is in flight; set for the whole import
    /// and cleared in its finally block.
    /// </summary>
    [ObservableProperty] private bool isReadingApple;

    /// Every source Health has heard of, with whether this person letting
    /// them read is one of them. A person weighs in to a scales app, not
    /// here, and the two must not both become their weight.
    public ObservableCollection<HealthSourceChoice> AppleSources { get; } = [];

    /// <summary>
    /// The single snapshot every Fill step reads; LoadAsync replaces it whole, so the overview,
    /// lists, medication plan and visits cannot drift apart between reloads.
    /// </summary>
    private HealthData.Opened _opened = HealthData.Opened.None;
    /// <summary>
    /// An explicit picker set through Picker; when null, Picker falls back to AppServices.Picker.
    /// </summary>
    private IFolderPicker? _picker;

    public HealthViewModel()
    {
        Editor = new HealthReadingEditor(this);
        PersonEditor = new HealthPersonEditor(this);
        MedicationEditor = new HealthMedicationEditor(this);
        VisitEditor = new HealthVisitEditor(this);
        // LoadAsync changes bound collections, so the reload is posted to the UI thread whatever
        // thread raises Changed; the returned task is discarded.
        HealthSpace.Space.Changed += () => Dispatcher.UIThread.Post(() => _ = LoadAsync());
    }

    public HealthReadingEditor Editor { get; }
    public HealthPersonEditor PersonEditor { get; }
    public HealthMedicationEditor MedicationEditor { get; }
    public HealthVisitEditor VisitEditor { get; }

    /// <summary>
    /// Raised only after a write or import has been saved and the snapshot reloaded, so listeners
    /// see the new data.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Turning reading off clears only the stored flag and the on-screen source list; the stored
    /// source choices stay in settings. Turning it on asks the device store for access first and
    /// stores the flag only when access is granted, then lists the sources.
    /// </summary>
    [RelayCommand]
    private async Task ToggleAppleAsync()
    {
        Touch();
        if (Platform.DeviceHealth is not { IsAvailable: true } health)
            return;

        if (ReadsApple)
        {
            AppSettings.Update(s => s.HealthReadApple = false);
            // The choices only exist while they are being looked at.
            AppleSources.Clear();
            HasAppleSources = false;
            AppleStatus = "";
            // ReadsApple is computed, so the binding must be told it changed.
            OnPropertyChanged(nameof(ReadsApple));
            return;
        }

        // On refusal the setting stays off, but the change is still raised so bindings re-read
        // ReadsApple and show it as off.
        if (!await health.RequestAccessAsync())
        {
            AppleStatus = Loc.T("health.apple.refused");
            OnPropertyChanged(nameof(ReadsApple));
            return;
        }

        AppSettings.Update(s => s.HealthReadApple = true);
        OnPropertyChanged(nameof(ReadsApple));
        await LoadAppleSourcesAsync();
    }

    /// Every source Health has ever written, named and checked against the
    /// ones this person let us read.
    private async Task LoadAppleSourcesAsync()
    {
        // Quietly does nothing unless the device store is there and reading is switched on.
        if (Platform.DeviceHealth is not { IsAvailable: true } health || !ReadsApple)
            return;

        // chosen holds the source ids saved in settings, and each found source is marked by
        // whether its Id is among them.
        var chosen = AppSettings.Load().HealthAppleSources;
        var found = await health.SourcesAsync();
        AppleSources.Clear();
        // Sorted by name, ignoring case, in the current culture, so the list order does not depend
        // on the order the store returns.
        foreach (var source in found.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
            AppleSources.Add(new HealthSourceChoice(source, chosen.Contains(source.Id), this));

        HasAppleSources = AppleSources.Count > 0;
        // No sources gives the no-sources text, and sources with none chosen gives the choose
        // prompt. Otherwise the existing status is kept, so a read's result message shown just
        // before survives a refresh of the list.
        AppleStatus = !HasAppleSources
            ? Loc.T("health.apple.noSources")
            : chosen.Count == 0 ? Loc.T("health.apple.chooseSources") : AppleStatus;
    }

    /// <summary>
    /// Called from a HealthSourceChoice when its box changes. Removing before adding means ticking
    /// the same source twice still leaves a single stored id, and unticking removes it whatever its
    /// earlier state.
    /// </summary>
    internal void ChooseSource(HealthSourceChoice choice, bool chosen)
    {
        Touch();
        AppSettings.Update(s =>
        {
            s.HealthAppleSources.Remove(choice.Source.Id);
            if (chosen)
                s.HealthAppleSources.Add(choice.Source.Id);
        });
    }

    /// <summary>
    /// Stops before reading when the store is unavailable, reading is off, a read is already
    /// running, no writable space is open, or no source is chosen. In the last case it lists the
    /// sources if needed and asks the person to choose.
    /// </summary>
    [RelayCommand]
    private async Task ReadAppleAsync()
    {
        Touch();
        if (Platform.DeviceHealth is not { IsAvailable: true } health || !ReadsApple || IsReadingApple)
            return;
        var space = HealthSpace.Current;
        if (space is null || !SealedSpace.CanWrite(space))
        {
            // WriteHint is filled by LoadAsync with why this space cannot be written; the generic
            // read-only text is used only when it is empty.
            AppleStatus = WriteHint.Length > 0 ? WriteHint : Loc.T("health.readOnly");
            return;
        }

        var sources = AppSettings.Load().HealthAppleSources;
        if (sources.Count == 0)
        {
            // Ask rather than guess - this is somebody's body, and their
            // scales app and their blood pressure cuff do not measure the
            // same thing at the same moment.
            if (AppleSources.Count == 0)
                await LoadAppleSourcesAsync();
            AppleStatus = Loc.T("health.apple.chooseSources");
            return;
        }

        IsReadingApple = true;
        try
        {
            // PersonIdAsync runs before the read and may create and save the first person, so the
            // imported readings have a person id to carry. The current snapshot's readings, the
            // chosen source ids and today's date go in with it.
            var result = await HealthAppleImport.ReadAsync(
                space, health, sources, Readings, await PersonIdAsync(space), Today());
            // The status shows the three counts the import returns: added, filled and removed.
            AppleStatus = Loc.T("health.apple.read", result.Added, result.Filled, result.Removed);
            // Reloads and notifies only when at least one reading was added, filled or removed, so
            // a read that found nothing new causes no redraw.
            if (result.Added + result.Filled + result.Removed > 0)
            {
                await LoadAsync();
                Changed?.Invoke();
            }
        }
        catch (Exception exception) when (exception is HouseholdException or IOException or InvalidOperationException)
        {
            // Only household, IO and invalid-operation failures are caught, logged and shown; any
            // other exception leaves the command unhandled.
            Problems.Log(exception);
            AppleStatus = Loc.T("health.apple.failed", exception.Message);
        }
        finally
        {
            // Cleared in finally so a failed read does not leave the guard set and block every
            // later read.
            IsReadingApple = false;
        }
    }

    /// Opening the workspace is when it is worth asking - without the
    /// people in Health having done anything, which is the point.
    private async Task OpenAppleAsync()
    {
        // Run right after unlock: it refreshes the source list, then reads, and the read itself
        // stops with a prompt when no source has been chosen.
        if (!ReadsApple)
            return;
        await LoadAppleSourcesAsync();
        await ReadAppleAsync();
    }

    /// Tests put a calendar they can move in here.
    internal Func<string> Today { get; set; } = () => AppServices.Today;

    /// <summary>
    /// The clock for new readings' default time, dose tick times and the report's made-at stamp;
    /// replaceable like Today.
    /// </summary>
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.Now;

    /// <summary>
    /// IsLocked is derived, so its change is raised together with IsUnlocked's.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsLocked))]
    private bool isUnlocked;

    public bool IsLocked => !IsUnlocked;

    /// <summary>
    /// Set by LoadAsync from SealedSpace.CanWrite, and false whenever no space is open.
    /// </summary>
    [ObservableProperty] private bool canWrite;
    [ObservableProperty] private string writeHint = "";
    /// <summary>
    /// Holds the unreadable-entry message when the last read skipped entries, otherwise empty.
    /// </summary>
    [ObservableProperty] private string status = "";
    /// <summary>
    /// Shows unlock failures and dose ticks refused because the space cannot be written.
    /// </summary>
    [ObservableProperty] private string message = "";
    /// <summary>
    /// Re-entry guard for UnlockAsync.
    /// </summary>
    [ObservableProperty] private bool isUnlocking;

    /// Empty only for somebody who has never written here at all.
    [ObservableProperty] private bool isEmpty;
    /// <summary>
    /// True when the current list tab shows at least one reading within the chosen period.
    /// </summary>
    [ObservableProperty] private bool hasRows;

    /// The question the workspace opens on: have I taken down my pressure
    /// this week, and is it where I said it should be? Filled together with
    /// the rows, so it can never say something the rows do not.
    [ObservableProperty] private string lastPressure = "";
    [ObservableProperty] private string lastPressureWhen = "";
    /// <summary>
    /// True when the latest pressure reading is over the person's target, as
    /// HealthReadings.OverTarget judges it.
    /// </summary>
    [ObservableProperty] private bool lastPressureHigh;
    /// <summary>
    /// Averages and counts for the seven-day window ending today; empty when there is no pressure
    /// reading in that window.
    /// </summary>
    [ObservableProperty] private string weekPressure = "";
    [ObservableProperty] private string lastBody = "";
    [ObservableProperty] private string lastBodyWhen = "";
    [ObservableProperty] private string lastGlucose = "";
    [ObservableProperty] private string lastGlucoseWhen = "";

    /// The rows of the tab the person is looking at. The window is built
    /// once and this is all that changes, which is what lets the tabs share
    /// everything else.
    public ObservableCollection<HealthReadingRow> Rows { get; } = [];

    /// The person the readings describe: the first person when there is
    /// one, otherwise whoever comes first.
    public HealthPerson? Person =>
        _opened.People.FirstOrDefault(p => p.Id == HealthStore.FirstPerson) ?? _opened.People.FirstOrDefault();

    /// Their height, and so their BMI, is on the person rather than in the
    /// reading.
    public string PersonLine =>
        Person is { Height: { } height } person
            ? Loc.T("health.person.line", person.Name, Num(height, 0))
            : Person?.Name ?? Loc.T("health.person.me");

    /// <summary>
    /// Code here treats this order as newest first: FillOverview takes the first reading of each
    /// kind as the latest, and FillList reverses the list for its charts.
    /// </summary>
    public IReadOnlyList<Reading> Readings => _opened.Readings;

    /// One tab per screen the person actually has.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOverview), nameof(IsPressure),
                                                  nameof(IsBody), nameof(IsGlucose),
                                                  nameof(IsList), nameof(IsMedication), nameof(IsVisits))]
    private HealthTab tab;

    public bool IsOverview => Tab == HealthTab.Overview;
    public bool IsPressure => Tab == HealthTab.Pressure;
    public bool IsBody => Tab == HealthTab.Body;
    public bool IsGlucose => Tab == HealthTab.Glucose;
    public bool IsMedication => Tab == HealthTab.Medication;
    public bool IsVisits => Tab == HealthTab.Visits;
    /// <summary>
    /// Pressure, body and glucose share one list view with rows and a chart; the overview,
    /// medication and visit tabs have none.
    /// </summary>
    public bool IsList => Tab is HealthTab.Pressure or HealthTab.Body or HealthTab.Glucose;

    /// <summary>
    /// Switches the tab and refills from the snapshot already in memory, without reading the space
    /// again.
    /// </summary>
    [RelayCommand]
    private void ShowTab(HealthTab tab)
    {
        Touch();
        Tab = tab;
        Fill();
    }

    /// <summary>
    /// Days of history shown in the list tabs; null means all of it, and 90 is the starting choice.
    /// </summary>
    [ObservableProperty]
    private int? periodDays = 90;

    /// <summary>
    /// Called from the period chips. Fill rebuilds the chips, rows, chart and summary for the new
    /// window.
    /// </summary>
    public void ShowPeriod(int? days)
    {
        Touch();
        PeriodDays = days;
        Fill();
    }

    /// <summary>
    /// Rebuilt by every Fill, with one chip each for 14, 90 and 365 days and one for all time.
    /// </summary>
    public ObservableCollection<HealthPeriodChip> Periods { get; } = [];

    /// <summary>
    /// Series for the list tab's chart, oldest point first; empty on tabs with no reading kind.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<HealthChartLine> chartLines = [];
    /// <summary>
    /// Horizontal target lines; only the pressure tab sets any.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<decimal> chartMarks = [];
    [ObservableProperty] private string summary = "";

    /// <summary>
    /// Forwards to the space's Touch and is called at the top of most user actions; LockIfIdleAsync
    /// separately asks the space whether it is idle.
    /// </summary>
    public static void Touch() => HealthSpace.Space.Touch();

    /// <summary>
    /// With no space open, the snapshot is dropped, writing is switched off, the hint and status
    /// are emptied and every open editor is closed, so none keeps editing data no longer on screen.
    /// With a space, it rereads everything, works out the write hint and unreadable count, refills,
    /// and refreshes medication reminders last.
    /// </summary>
    public async Task LoadAsync()
    {
        // Copied first because Fill sets IsEmpty from it.
        IsUnlocked = HealthSpace.IsUnlocked;
        var space = HealthSpace.Current;
        if (space is null)
        {
            _opened = HealthData.Opened.None;
            CanWrite = false;
            WriteHint = Status = "";
            if (Editor.IsOpen)
                Editor.IsOpen = false;
            if (PersonEditor.IsOpen)
                PersonEditor.IsOpen = false;
            if (MedicationEditor.IsOpen)
                MedicationEditor.IsOpen = false;
            if (VisitEditor.IsOpen)
                VisitEditor.IsOpen = false;
            Fill();
            return;
        }

        _opened = await HealthData.ReadAsync(space);
        CanWrite = SealedSpace.CanWrite(space);
        // The hint picks one reason: no household when the device is alone or still waiting, no
        // key when the space allows editing but this device cannot write, and read-only otherwise.
        WriteHint = CanWrite
            ? ""
            : space.Device.Status is DeviceStatus.Alone or DeviceStatus.Waiting
                ? Loc.T("health.noHousehold")
                : space.CanEdit ? Loc.T("health.noKey") : Loc.T("health.readOnly");
        // With three entries that could not be read, for example, the status carries the count 3;
        // with none it is empty.
        Status = _opened.Unreadable > 0 ? Loc.T("health.unreadable", _opened.Unreadable) : "";
        Fill();
        // Runs after the screen is filled; RemindAsync itself does nothing while locked or without
        // device notifications.
        await RemindAsync();
    }

    /// <summary>
    /// Rebuilds every derived property in one pass from the snapshot, the tab and the period, so
    /// each view shows the same data. Person and PersonLine are computed, so their changes are
    /// raised by hand.
    /// </summary>
    private void Fill()
    {
        OnPropertyChanged(nameof(Person));
        OnPropertyChanged(nameof(PersonLine));

        Periods.Clear();
        // null stands for the all-time chip. IsSelected compares with PeriodDays by value, so with
        // PeriodDays at 90 only the 90 chip is selected, and with null only the all-time chip.
        foreach (int? days in new int?[] { 14, 90, 365, null })
            Periods.Add(new HealthPeriodChip(days, this) { IsSelected = days == PeriodDays });

        // Reported only while unlocked, so a locked space never shows the never-written state.
        IsEmpty = IsUnlocked && _opened.Readings.Count == 0;
        FillOverview();
        FillList();
        FillMedication();
        FillVisits();
    }

    /// <summary>
    /// Takes the first reading of each kind as the latest, and clears each pair of texts when that
    /// kind has no reading.
    /// </summary>
    private void FillOverview()
    {
        var person = Person;
        var readings = _opened.Readings;

        if (readings.FirstOrDefault(r => r.IsBloodPressure) is { } pressure)
        {
            LastPressure = PressureText(pressure);
            LastPressureWhen = When(pressure);
            LastPressureHigh = HealthReadings.OverTarget(pressure, person);
        }
        else
        {
            LastPressure = "";
            LastPressureWhen = "";
            LastPressureHigh = false;
        }

        // Pressure over the seven days up to today, checked against the person's targets for the
        // over-target count.
        var week = HealthReadings.Pressure(
            HealthReadings.Between(readings, HealthReadings.PeriodStart(Today(), 7), Today()), person);
        WeekPressure = week.Count == 0
            ? ""
            : Loc.T("health.week.pressure", Num(week.Systolic, 0), Num(week.Diastolic, 0), week.Count, week.OverTarget);

        if (readings.FirstOrDefault(r => r.IsBody) is { } body)
        {
            LastBody = BodyText(body, person);
            LastBodyWhen = When(body);
        }
        else
        {
            LastBody = "";
            LastBodyWhen = "";
        }

        if (readings.FirstOrDefault(r => r.IsGlucose) is { } glucose)
        {
            LastGlucose = GlucoseText(glucose);
            LastGlucoseWhen = When(glucose);
            // Returns early so the clearing below runs only when there is no glucose reading.
            return;
        }

        LastGlucose = "";
        LastGlucoseWhen = "";
    }

    /// <summary>
    /// Filters the snapshot to the tab's reading kind and the chosen period, fills the rows, then
    /// sets the chart series, target marks and summary for that kind. A tab with no kind gets no
    /// rows and falls through to an empty chart and summary.
    /// </summary>
    private void FillList()
    {
        Rows.Clear();
        var person = Person;
        var kind = KindOf(Tab);
        // Tabs with no reading kind get an empty list here.
        IReadOnlyList<Reading> shown = kind is { } shownKind
            ? HealthReadings.Between(_opened.Readings.Where(r => Is(r, shownKind)),
                                     HealthReadings.PeriodStart(Today(), PeriodDays), "")
            : [];
        foreach (var reading in shown)
            Rows.Add(new HealthReadingRow(reading, this));
        HasRows = Rows.Count > 0;

        // Rows stay newest first, while charts draw left to right, so the chart series take the
        // reversed copy.
        var oldestFirst = shown.Reverse().ToList();
        // Cleared up front so only the pressure case leaves target lines.
        ChartMarks = [];
        switch (kind)
        {
            case ReadingKind.Pressure:
                // Pulse points are kept only where a pulse was recorded, so a missing pulse is
                // left out of the pulse line.
                ChartLines =
                [
                    new HealthChartLine(Loc.T("health.value.systolic"), "HealthAccentBrush",
                                        [.. oldestFirst.Select(r => Point(r, r.Systolic))]),
                    new HealthChartLine(Loc.T("health.value.diastolic"), "ParaAccentBrush",
                                        [.. oldestFirst.Select(r => Point(r, r.Diastolic))]),
                    new HealthChartLine(Loc.T("health.value.pulse"), "TextMutedBrush",
                                        [.. oldestFirst.Where(r => r.Pulse is not null).Select(r => Point(r, r.Pulse))]),
                ];
                // The target lines fall back to 135 and 85 when there is no person or no target
                // set.
                ChartMarks = [person?.TargetSystolic ?? 135, person?.TargetDiastolic ?? 85];
                var pressure = HealthReadings.Pressure(shown, person);
                // The afib and irregular notes are appended only when their counts are above zero.
                Summary = pressure.Count == 0
                    ? ""
                    : Loc.T("health.summary.pressure", Num(pressure.Systolic, 0), Num(pressure.Diastolic, 0),
                            pressure.Count, pressure.OverTarget)
                      + (pressure.Afib > 0 ? " " + Loc.T("health.summary.afib", pressure.Afib) : "")
                      + (pressure.Irregular > 0 ? " " + Loc.T("health.summary.irregular", pressure.Irregular) : "");
                return;

            case ReadingKind.Body:
                ChartLines =
                [
                    new HealthChartLine(Loc.T("health.value.weight"), "HealthAccentBrush",
                                        [.. oldestFirst.Where(r => r.Weight is not null).Select(r => Point(r, r.Weight))]),
                ];
                // The three values of HealthReadings.Change are shown to one decimal, the third
                // signed; a change of 1.5 shows as +1.5 and one of -2.3 as -2.3.
                Summary = HealthReadings.Change(shown, r => r.Weight) is { } change
                    ? Loc.T("health.summary.weight", Num(change.Item1, 1), Num(change.Item2, 1), Signed(change.Item3, 1))
                    : "";
                return;

            case ReadingKind.Glucose:
                ChartLines =
                [
                    new HealthChartLine(Loc.T("health.value.glucose"), "HealthAccentBrush",
                                        [.. oldestFirst.Select(r => Point(r, r.Glucose))]),
                ];
                // The average is rounded to one decimal before formatting; readings of 5.4, 6.1
                // and 7.0 average 6.1666… and show as 6.2, with low 5.4, high 7 and count 3.
                var values = shown.Select(r => r.Glucose!.Value).ToList();
                Summary = values.Count == 0
                    ? ""
                    : Loc.T("health.summary.glucose", Num(Math.Round(values.Average(), 1), 1),
                            Num(values.Min(), 1), Num(values.Max(), 1), values.Count);
                return;
        }

        // Reached only for tabs with no reading kind.
        ChartLines = [];
        Summary = "";
    }

    /// <summary>
    /// A null value plots as 0 through GetValueOrDefault, which is why the optional pulse and
    /// weight series are filtered before they get here.
    /// </summary>
    private static HealthChartPoint Point(Reading r, decimal? value)
        => new(r.Moment, value.GetValueOrDefault());

    /// <summary>
    /// Only the three list tabs map to a kind; the null for the other tabs is what FillList and
    /// Open branch on.
    /// </summary>
    public static ReadingKind? KindOf(HealthTab tab) => tab switch
    {
        HealthTab.Pressure => ReadingKind.Pressure,
        HealthTab.Body => ReadingKind.Body,
        HealthTab.Glucose => ReadingKind.Glucose,
        _ => null,
    };

    /// <summary>
    /// Any kind other than pressure and body counts as glucose.
    /// </summary>
    public static bool Is(Reading r, ReadingKind kind) => kind switch
    {
        ReadingKind.Pressure => r.IsBloodPressure,
        ReadingKind.Body => r.IsBody,
        _ => r.IsGlucose,
    };

    /// The way the cuff prints them, in the language of the app.
    public static string Num(decimal? number, int decimals)
        => number is { } value
            ? Math.Round(value, decimals, MidpointRounding.AwayFromZero)
                .ToString(decimals == 0 ? "0" : "0." + new string('#', decimals), Loc.Culture)
            : "";

    /// <summary>
    /// Only positive numbers get a plus; negatives keep the minus from the formatting and zero gets
    /// no sign.
    /// </summary>
    private static string Signed(decimal number, int decimals)
        => (number > 0 ? "+" : "") + Num(number, decimals);

    /// <summary>
    /// Uses the clock time as stored in the reading, without converting its offset to this device's
    /// zone.
    /// </summary>
    public static string When(Reading r) => Formats.Moment(r.Moment.DateTime);

    /// <summary>
    /// Values are shown whole, rounding halves away from zero; 128.6 over 82 with pulse 71 shows as
    /// 129, 82 and 71 in the pulse variant.
    /// </summary>
    public static string PressureText(Reading r) => r.Pulse is { } pulse
        ? Loc.T("health.row.pressurePulse", Num(r.Systolic, 0), Num(r.Diastolic, 0), Num(pulse, 0))
        : Loc.T("health.row.pressure", Num(r.Systolic, 0), Num(r.Diastolic, 0));

    /// <summary>
    /// Joins whichever body values are present with a middle dot, masses and percentages to one
    /// decimal and counts and ages whole. BMI appears only when HealthReadings.Bmi can work one out
    /// from the reading and the person.
    /// </summary>
    public static string BodyText(Reading r, HealthPerson? person)
    {
        var parts = new List<string>();
        if (r.Weight is { } weight) parts.Add(Loc.T("health.row.weight", Num(weight, 1)));
        if (HealthReadings.Bmi(r, person) is { } bmi) parts.Add(Loc.T("health.row.bmi", Num(bmi, 1)));
        if (r.BodyFat is { } fat) parts.Add(Loc.T("health.row.bodyFat", Num(fat, 1)));
        if (r.SkeletalMuscle is { } muscle) parts.Add(Loc.T("health.row.skeletalMuscle", Num(muscle, 1)));
        if (r.VisceralFat is { } visceral) parts.Add(Loc.T("health.row.visceralFat", Num(visceral, 0)));
        if (r.RestingMetabolism is { } metabolism) parts.Add(Loc.T("health.row.restingMetabolism", Num(metabolism, 0)));
        if (r.BodyAge is { } age) parts.Add(Loc.T("health.row.bodyAge", Num(age, 0)));
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The meal timing is appended only when GlucoseWhenText gives it a text.
    /// </summary>
    public static string GlucoseText(Reading r)
    {
        var text = Loc.T("health.row.glucose", Num(r.Glucose, 1));
        var when = GlucoseWhenText(r.GlucoseWhen);
        return text + (when is { Length: > 0 } ? " · " + when : "");
    }

    /// <summary>
    /// Any timing not in the three known codes, including an empty one, gives an empty string.
    /// </summary>
    public static string GlucoseWhenText(string when) => when switch
    {
        "fasting" => Loc.T("health.glucose.fasting"),
        "beforeMeal" => Loc.T("health.glucose.beforeMeal"),
        "afterMeal" => Loc.T("health.glucose.afterMeal"),
        _ => "",
    };

    /// The one that measured, written down the first time anything is saved.
    private async Task<Guid> PersonIdAsync(Workspace space)
    {
        // Reuses the shown person when there is one. Otherwise it makes the first person, named
        // after this device's trusted entry or the localized default, with the two middle values
        // null and 135 and 85 as the last two, and saves it before returning its id.
        if (Person is { } person)
            return person.Id;

        // Looks this device up in the trust list by its key's device id; any missing step gives an
        // empty name, which falls back below.
        var name = space.Device.Trust?.Trusted.DeviceOf(space.Device.Key.DeviceId)?.Item1.Name ?? "";
        var fresh = new HealthPerson(HealthStore.FirstPerson, name.Length > 0 ? name : Loc.T("health.person.me"), null, null, 135, 85);
        // Saved before the caller writes anything that carries this person's id.
        await HealthData.SavePersonAsync(space, fresh, null);
        return fresh.Id;
    }

    /// <summary>
    /// Opens the editor on a new reading of the given kind, timed at Now().
    /// </summary>
    [RelayCommand]
    private void Add(ReadingKind kind)
    {
        Touch();
        Editor.OpenNew(kind, Now());
    }

    /// <summary>
    /// Returns null on success or a message to show in the editor. Writability and
    /// HealthReadings.Problem are both checked before anything is written, the latter naming the
    /// value it reports.
    /// </summary>
    public async Task<string?> SaveAsync(Reading reading, Reading? before)
    {
        Touch();
        var space = HealthSpace.Current;
        if (space is null || !SealedSpace.CanWrite(space))
            return WriteHint.Length > 0 ? WriteHint : Loc.T("health.readOnly");
        if (HealthReadings.Problem(reading) is { } problem)
            return Loc.T("health.problem", ValueName(problem));

        try
        {
            // A new reading, with no before, is stamped with the person id, possibly creating that
            // person; an edit keeps the person it already had.
            var fresh = before is null ? reading with { Person = await PersonIdAsync(space) } : reading;
            await HealthData.SaveReadingAsync(space, fresh, before);
        }
        catch (HouseholdException exception)
        {
            Problems.Log(exception);
            return exception.Message;
        }

        // Reloaded after the save so the rows, overview and charts include the change before
        // Changed is raised.
        await LoadAsync();
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Does nothing when no space is open; otherwise deletes by id, reloads and notifies.
    /// </summary>
    public async Task DeleteAsync(Guid id)
    {
        Touch();
        var space = HealthSpace.Current;
        if (space is null)
            return;
        await HealthData.DeleteReadingAsync(space, id);
        await LoadAsync();
        Changed?.Invoke();
    }

    /// <summary>
    /// Off the list tabs the kind given to the editor falls back to the enum's default value.
    /// </summary>
    public void Open(HealthReadingRow row)
    {
        Touch();
        Editor.Open(row.Reading, KindOf(Tab) ?? default);
    }

    /// <summary>
    /// Opens the person editor on the shown person, which is null when there is none yet.
    /// </summary>
    [RelayCommand]
    private void EditPerson()
    {
        Touch();
        PersonEditor.Open(Person);
    }

    /// <summary>
    /// The current person is passed as the earlier version only when the ids match; a person with
    /// another id is saved with no earlier version.
    /// </summary>
    public async Task<string?> SavePersonAsync(HealthPerson person)
    {
        Touch();
        var space = HealthSpace.Current;
        if (space is null || !SealedSpace.CanWrite(space))
            return WriteHint.Length > 0 ? WriteHint : Loc.T("health.readOnly");

        var current = Person;
        await HealthData.SavePersonAsync(space, person, current is not null && current.Id == person.Id ? current : null);
        await LoadAsync();
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Any value not listed, height included, gets the height label.
    /// </summary>
    public static string ValueName(HealthValue value) => value switch
    {
        HealthValue.Systolic => Loc.T("health.value.systolic"),
        HealthValue.Diastolic => Loc.T("health.value.diastolic"),
        HealthValue.Pulse => Loc.T("health.value.pulse"),
        HealthValue.Weight => Loc.T("health.value.weight"),
        HealthValue.BodyFat => Loc.T("health.value.bodyFat"),
        HealthValue.SkeletalMuscle => Loc.T("health.value.skeletalMuscle"),
        HealthValue.VisceralFat => Loc.T("health.value.visceralFat"),
        HealthValue.RestingMetabolism => Loc.T("health.value.restingMetabolism"),
        HealthValue.Bmi => Loc.T("health.value.bmi"),
        HealthValue.BodyAge => Loc.T("health.value.bodyAge"),
        HealthValue.Glucose => Loc.T("health.value.glucose"),
        _ => Loc.T("health.value.height"),
    };

    /// <summary>
    /// Unlocks, loads, runs the device-health read and then starts sync. Each unlock adds a handler
    /// to the space it got, and that handler reloads only when sync applied something and the space
    /// is still the current one, so a handler left on an earlier space does nothing.
    /// </summary>
    [RelayCommand]
    private async Task UnlockAsync()
    {
        // A second press while unlocking is ignored.
        if (IsUnlocking)
            return;
        IsUnlocking = true;
        Message = "";
        try
        {
            var space = await HealthSpace.Space.UnlockAsync();
            await LoadAsync();
            await OpenAppleAsync();
            // The sync report may arrive off the UI thread, so the check and reload are posted to
            // it.
            space.Sync.Synced += report => Dispatcher.UIThread.Post(() =>
            {
                if (report.Applied > 0 && ReferenceEquals(HealthSpace.Current, space))
                    _ = LoadAsync();
            });
            space.Sync.Start();
        }
        catch (SecretRefusedException exception)
        {
            Problems.Log(exception);
            // The refusal's status code, when present, is appended in brackets, so a code of 5
            // adds " (5)" after the message.
            Message = Loc.T("health.refused") + (exception.Status is { } code ? $" ({code})" : "");
        }
        catch (SpaceKeysMissingException)
        {
            // Missing keys are shown but, unlike a refusal, not logged.
            Message = Loc.T("health.keysMissing");
        }
        finally
        {
            IsUnlocking = false;
        }
    }

    /// <summary>
    /// Locks, then reloads so the screen follows the space's new state.
    /// </summary>
    [RelayCommand]
    private async Task LockAsync()
    {
        await HealthSpace.Space.LockAsync();
        await LoadAsync();
    }

    /// <summary>
    /// An open editor of any kind keeps the space unlocked, so an idle lock never drops an edit in
    /// progress.
    /// </summary>
    public async Task LockIfIdleAsync()
    {
        if (HealthSpace.Space.IsIdle && !Editor.IsOpen && !PersonEditor.IsOpen
            && !MedicationEditor.IsOpen && !VisitEditor.IsOpen)
            await LockAsync();
    }

    public IReadOnlyList<Medication> Medications => _opened.Medications;

    /// <summary>
    /// TodayDoses holds today's scheduled doses, AsNeeded the current as-needed medications with
    /// today's take count, and CurrentPlan and EndedPlan every medication split by whether it has
    /// ended.
    /// </summary>
    public ObservableCollection<HealthDoseRow> TodayDoses { get; } = [];
    public ObservableCollection<HealthAsNeededRow> AsNeeded { get; } = [];
    public ObservableCollection<HealthMedicationRow> CurrentPlan { get; } = [];
    public ObservableCollection<HealthMedicationRow> EndedPlan { get; } = [];

    [ObservableProperty] private bool hasTodayDoses;
    [ObservableProperty] private bool hasAsNeeded;
    [ObservableProperty] private bool hasEndedPlan;
    [ObservableProperty] private bool hasPlan;

    /// <summary>
    /// Counts of taken and due doses for today, plus the first dose with no record yet, if any.
    /// </summary>
    [ObservableProperty] private string todayLine = "";

    /// <summary>
    /// True whenever the platform provides notifications.
    /// </summary>
    public bool HasReminders => Platform.DeviceNotifications is not null;

    /// <summary>
    /// Kept in settings. Setting the same value does nothing; a real change saves it, raises the
    /// change and rebuilds the reminders.
    /// </summary>
    public bool ReminderNames
    {
        get => AppSettings.Load().HealthReminderNames;
        set
        {
            if (value == ReminderNames)
                return;
            AppSettings.Update(s => s.HealthReminderNames = value);
            OnPropertyChanged(nameof(ReminderNames));
            _ = RemindAsync();
        }
    }

    /// <summary>
    /// Builds today's doses, the as-needed counts, the current and ended plan and the today line,
    /// all for Today().
    /// </summary>
    private void FillMedication()
    {
        var today = Today();
        var medications = _opened.Medications;

        TodayDoses.Clear();
        foreach (var due in HealthMedications.DueOn(medications, today))
            TodayDoses.Add(new HealthDoseRow(due, HealthMedications.Ticked(_opened.Doses, due.Medication.Id, due.Due), this));
        HasTodayDoses = TodayDoses.Count > 0;

        AsNeeded.Clear();
        // As-needed takes have an empty Due. Only taken ones whose At starts with today's date
        // string count, compared ordinally, so At must be written in the same date form Today()
        // returns.
        foreach (var medication in medications.Where(m => m.AsNeeded && HealthMedications.IsCurrent(m, today)))
            AsNeeded.Add(new HealthAsNeededRow(
                medication,
                _opened.Doses.Count(d => d.Medication == medication.Id && d.Due.Length == 0 && d.IsTaken
                                         && d.At.StartsWith(today, StringComparison.Ordinal)),
                this));
        HasAsNeeded = AsNeeded.Count > 0;

        CurrentPlan.Clear();
        EndedPlan.Clear();
        foreach (var medication in medications)
            (HealthMedications.HasEnded(medication, today) ? EndedPlan : CurrentPlan).Add(new HealthMedicationRow(medication, this));
        HasPlan = CurrentPlan.Count > 0;
        HasEndedPlan = EndedPlan.Count > 0;

        // taken counts doses marked as taken. next is the first due dose with no record at all, so
        // a dose recorded with any status is never offered as next.
        var taken = TodayDoses.Count(d => d.Dose?.IsTaken ?? false);
        var next = TodayDoses.FirstOrDefault(d => d.Dose is null);
        TodayLine = TodayDoses.Count == 0
            ? ""
            : Loc.T("health.today.line", taken, TodayDoses.Count)
              + (next is null ? "" : " " + Loc.T("health.today.next", next.Time, next.Name));
    }

    /// <summary>
    /// Any failure other than cancellation is logged and swallowed, so a reminder problem never
    /// stops a load or a settings change.
    /// </summary>
    private async Task RemindAsync()
    {
        if (!IsUnlocked || !HasReminders)
            return;
        try
        {
            await HealthReminders.UpdateAsync(_opened.Medications, Today());
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Problems.Log(exception);
        }
    }

    [RelayCommand]
    private void AddMedication()
    {
        // The new medication's form is opened with today as its starting day.
        Touch();
        MedicationEditor.OpenNew(Today());
    }

    public void OpenMedication(Medication medication)
    {
        Touch();
        MedicationEditor.Open(medication);
    }

    /// <summary>
    /// A new medication is stamped with the person id. An edit that HealthMedications.SplitOnChange
    /// reports as a new treatment is saved as two records with dose ticks moved across; any other
    /// edit is saved in place. Returns null on success or the household error's message.
    /// </summary>
    public async Task<string?> SaveMedicationAsync(Medication medication, Medication? before)
    {
        Touch();
        var space = HealthSpace.Current;
        if (space is null || !SealedSpace.CanWrite(space))
            return WriteHint.Length > 0 ? WriteHint : Loc.T("health.readOnly");

        try
        {
            if (before is null)
            {
                var fresh = medication with { Person = await PersonIdAsync(space) };
                await HealthData.SaveMedicationAsync(space, fresh, null);
            }
            // A change to what, how much, or how often is two treatments: the
            // old one ends and a new one takes over from here.
            else if (HealthMedications.SplitOnChange(before, medication, Today(), Guid.CreateVersion7()) is { } split)
            {
                // previous is the old treatment ended, saved over before; replacement is a fresh
                // record under a new version-7 id.
                var (previous, replacement) = split;
                await HealthData.SaveMedicationAsync(space, previous, before);
                await HealthData.SaveMedicationAsync(space, replacement, null);

                // The ticks already given move with it to the new treatment,
                // and the old treatment's copies are emptied.
                foreach (var dose in HealthMedications.CarriedOver(_opened.Doses, previous, replacement, Today()))
                {
                    // The copy takes the id built from the replacement's id and the due slot, the
                    // same id TickAsync computes, so a later tick on the new treatment finds and
                    // overwrites it.
                    await HealthData.SaveDoseAsync(space, dose with { Id = HealthStore.DoseId(replacement.Id, dose.Due), Medication = replacement.Id }, null);
                    // The old record is overwritten with empty At and Status rather than deleted.
                    await HealthData.SaveDoseAsync(space, dose with { At = "", Status = "" }, dose);
                }
            }
            else
            {
                await HealthData.SaveMedicationAsync(space, medication, before);
            }
        }
        catch (HouseholdException exception)
        {
            Problems.Log(exception);
            return exception.Message;
        }

        await LoadAsync();
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Does nothing when no space is open; otherwise deletes, reloads and notifies.
    /// </summary>
    public async Task DeleteMedicationAsync(Guid id)
    {
        Touch();
        var space = HealthSpace.Current;
        if (space is null)
            return;
        await HealthData.DeleteMedicationAsync(space, id);
        await LoadAsync();
        Changed?.Invoke();
    }

    /// <summary>
    /// The dose id is built from the medication id and the due slot, so ticking the same slot again
    /// overwrites the one record instead of adding another. An empty status clears the tick and
    /// empties At as well; otherwise At is the given time or Now().
    /// </summary>
    public async Task TickAsync(DueDose due, string status, DateTimeOffset? at = null)
    {
        Touch();
        var space = HealthSpace.Current;
        if (space is null || !SealedSpace.CanWrite(space))
        {
            // Refusals show in Message, since there is no editor to return text to.
            Message = WriteHint.Length > 0 ? WriteHint : Loc.T("health.readOnly");
            return;
        }

        var id = HealthStore.DoseId(due.Medication.Id, due.Due);
        var before = _opened.Doses.FirstOrDefault(d => d.Id == id);
        var dose = new Dose(id, due.Medication.Id, due.Due,
                            status.Length != 0 ? HealthReadings.WriteMoment(at ?? Now()) : "", status);
        await HealthData.SaveDoseAsync(space, dose, before);
        await LoadAsync();
        Changed?.Invoke();
    }

    /// <summary>
    /// Each take is a new record with a fresh id and an empty Due, which is how FillMedication
    /// tells as-needed takes apart from scheduled doses.
    /// </summary>
    public async Task TakeAsNeededAsync(Medication medication)
    {
        Touch();
        var space = HealthSpace.Current;
        if (space is null || !SealedSpace.CanWrite(space))
        {
            Message = WriteHint.Length > 0 ? WriteHint : Loc.T("health.readOnly");
            return;
        }

        await HealthData.SaveDoseAsync(space,
            new Dose(Guid.CreateVersion7(), medication.Id, "", HealthReadings.WriteMoment(Now()), "taken"), null);
        await LoadAsync();
        Changed?.Invoke();
    }

    /// <summary>
    /// Days holds "daily", "every:" followed by text shown as is, or comma-separated weekday codes.
    /// </summary>
    public static string DaysText(Medication m)
    {
        if (m.AsNeeded)
            return Loc.T("health.days.asNeeded");
        if (m.Days == "daily")
            return Loc.T("health.days.daily");
        if (m.Days.StartsWith("every:", StringComparison.Ordinal))
            return Loc.T("health.days.every", m.Days["every:".Length..]);

        // Codes not found in HealthMedications.Weekdays are dropped. AbbreviatedDayNames starts
        // with Sunday, so (i + 1) % 7 gives Weekdays' first entry the culture's second name and
        // its seventh wraps to index 0.
        var names = Loc.Culture.DateTimeFormat.AbbreviatedDayNames;
        return string.Join(", ", m.Days.Split(',')
            .Select(d => Array.IndexOf(HealthMedications.Weekdays, d))
            .Where(i => i >= 0)
            .Select(i => names[(i + 1) % 7]));
    }

    /// <summary>
    /// Strength then dose, skipping whichever is empty; with both empty the result is empty.
    /// </summary>
    public static string WhatText(Medication m)
        => string.Join(" · ", new[] { m.Strength, m.Dose }.Where(t => t.Length > 0));

    /// <summary>
    /// Builds the plan line from what is taken, when, the date range and a no-reminder note.
    /// </summary>
    public static string PlanText(Medication m)
    {
        var parts = new List<string>();
        if (WhatText(m) is { Length: > 0 } what)
            parts.Add(what);
        // Scheduled medications show their times before the days; as-needed ones show only the
        // as-needed text.
        parts.Add(m.AsNeeded ? DaysText(m) : string.Join(", ", m.Times) + " · " + DaysText(m));
        // Shows both ends when both are set, otherwise whichever one is set, otherwise nothing.
        if (m.From.Length > 0 && m.Until.Length > 0)
            parts.Add(Loc.T("health.plan.fromUntil", Formats.Date(m.From), Formats.Date(m.Until)));
        else if (m.Until.Length > 0)
            parts.Add(Loc.T("health.plan.until", Formats.Date(m.Until)));
        else if (m.From.Length > 0)
            parts.Add(Loc.T("health.plan.from", Formats.Date(m.From)));
        // The no-reminder note applies only to scheduled medications.
        if (!m.AsNeeded && !m.Remind)
            parts.Add(Loc.T("health.plan.noReminder"));
        return string.Join(" · ", parts);
    }

    [ObservableProperty] private string omronStatus = "";
    /// <summary>
    /// The imported file's path, kept so it can be deleted later; set only when the platform does
    /// not copy picked files.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanDeleteOmronFile))]
    private string omronFile = "";
    [ObservableProperty] private bool isImportingOmron;

    public bool CanDeleteOmronFile => OmronFile.Length > 0;

    /// <summary>
    /// Clears the last result first. It needs a picker, no import running and a writable space
    /// before asking for a file; cancelling the pick does nothing more.
    /// </summary>
    [RelayCommand]
    private async Task ImportOmronAsync()
    {
        Touch();
        OmronStatus = "";
        OmronFile = "";
        if (Picker is not { } picker || IsImportingOmron)
            return;

        var space = HealthSpace.Current;
        if (space is null || !SealedSpace.CanWrite(space))
        {
            OmronStatus = WriteHint.Length > 0 ? WriteHint : Loc.T("health.readOnly");
            return;
        }

        var file = await picker.PickFileAsync(Loc.T("health.omron.pick"), "*.csv");
        if (file is null)
            return;
        await ImportOmronFileAsync(space, file);
    }

    /// <summary>
    /// Parses the file, then imports its readings into the space against the current snapshot and
    /// reports the counts. The person id is resolved first because both parsers take it.
    /// </summary>
    public async Task ImportOmronFileAsync(Workspace space, string file)
    {
        Touch();
        IsImportingOmron = true;
        try
        {
            var person = await PersonIdAsync(space);
            object export;
            try
            {
                // Reading and parsing run on a pool thread. MySugrCsv is used when its Looks check
                // passes on the text, OmronCsv otherwise.
                export = await Task.Run<object>(async () =>
                {
                    var text = await File.ReadAllTextAsync(file);
                    if (MySugrCsv.Looks(text))
                        return MySugrCsv.Read(text, person);
                    return OmronCsv.Read(text, person);
                });
            }
            finally
            {
                // When the platform copies picked files, that copy is deleted right after reading,
                // whether or not parsing worked.
                if (Platform.CopyPickedFiles)
                    TryDelete(file);
            }

            // The parser result comes back as object so one lambda can return either export;
            // anything that is not a MySugrExport is cast to OmronExport.
            var result = export is MySugrExport sugr
                ? await HealthOmronImport.ImportAsync(space, sugr, _opened.Readings, person)
                : await HealthOmronImport.ImportAsync(space, (OmronExport)export, _opened.Readings, person);

            // The status shows the added, filled and held counts; the averaged and refused notes
            // appear only when above zero, followed by a note on removing the source file.
            OmronStatus = Loc.T("health.omron.done", result.Added, result.Filled, result.Held)
                + (result.Averaged > 0 ? " " + Loc.T("health.omron.averaged", result.Averaged) : "")
                + (result.Refused > 0 ? " " + Loc.T("health.omron.refused", result.Refused) : "")
                + " " + (Platform.CopyPickedFiles ? Loc.T("health.omron.deleteInFiles") : Loc.T("health.omron.deleteHint"));
            // Only an original file outside the app's copies is remembered for DeleteOmronFile.
            if (!Platform.CopyPickedFiles)
                OmronFile = file;

            // Held, averaged and refused counts alone do not trigger a reload.
            if (result.Added + result.Filled > 0)
            {
                await LoadAsync();
                Changed?.Invoke();
            }
        }
        catch (Exception exception) when (exception is OmronExportException or MySugrExportException)
        {
            // A file that neither parser accepts is named by file name only, not full path.
            OmronStatus = Loc.T("health.omron.notExport", Path.GetFileName(file));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or HouseholdException)
        {
            // File-system and household failures are logged and shown; parse errors above are
            // shown without logging.
            Problems.Log(exception);
            OmronStatus = Loc.T("health.omron.failed", exception.Message);
        }
        finally
        {
            IsImportingOmron = false;
        }
    }

    [RelayCommand]
    private void DeleteOmronFile()
    {
        // The path is forgotten whether or not the delete worked, and a failure names the file in
        // the status.
        Touch();
        if (OmronFile.Length == 0)
            return;
        OmronStatus = TryDelete(OmronFile)
            ? Loc.T("health.omron.deleted")
            : Loc.T("health.omron.notDeleted", OmronFile);
        OmronFile = "";
    }

    /// <summary>
    /// Returns false, after logging, when the delete fails with an IO or access error; other
    /// exceptions are not caught.
    /// </summary>
    private static bool TryDelete(string file)
    {
        try
        {
            File.Delete(file);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Problems.Log(exception);
            return false;
        }
    }

    /// <summary>
    /// The explicit picker wins when set; otherwise the app-wide one is used.
    /// </summary>
    public IFolderPicker? Picker
    {
        get => _picker ?? AppServices.Picker;
        set => _picker = value;
    }

    public ObservableCollection<HealthVisitRow> VisitRows { get; } = [];

    public IReadOnlyList<Visit> Visits => _opened.Visits;

    [ObservableProperty]
    private string reportMessage = "";

    [ObservableProperty] private bool hasVisits;

    /// <summary>
    /// One row per visit in the snapshot's order.
    /// </summary>
    private void FillVisits()
    {
        VisitRows.Clear();
        foreach (var visit in _opened.Visits)
            VisitRows.Add(new HealthVisitRow(visit, this));
        HasVisits = VisitRows.Count > 0;
    }

    /// <summary>
    /// A report tied to no visit, running up to today.
    /// </summary>
    [RelayCommand]
    private Task ReportNow() => MakeReportAsync(null);

    [RelayCommand]
    private void AddVisit()
    {
        Touch();
        // The new visit's form starts on today.
        VisitEditor.OpenNew(Today());
    }

    public void OpenVisit(Visit visit)
    {
        Touch();
        VisitEditor.Open(visit);
    }

    /// <summary>
    /// Same shape as SaveAsync: returns null on success or a message, and only a new visit is
    /// stamped with the person id.
    /// </summary>
    public async Task<string?> SaveVisitAsync(Visit visit, Visit? before)
    {
        Touch();
        var space = HealthSpace.Current;
        if (space is null || !SealedSpace.CanWrite(space))
            return WriteHint.Length > 0 ? WriteHint : Loc.T("health.readOnly");

        try
        {
            var fresh = before is null ? visit with { Person = await PersonIdAsync(space) } : visit;
            await HealthData.SaveVisitAsync(space, fresh, before);
        }
        catch (HouseholdException exception)
        {
            Problems.Log(exception);
            return exception.Message;
        }

        await LoadAsync();
        Changed?.Invoke();
        return null;
    }

    /// <summary>
    /// Does nothing when no space is open; otherwise deletes, reloads and notifies.
    /// </summary>
    public async Task DeleteVisitAsync(Guid id)
    {
        Touch();
        var space = HealthSpace.Current;
        if (space is null)
            return;
        await HealthData.DeleteVisitAsync(space, id);
        await LoadAsync();
        Changed?.Invoke();
    }

    /// From the visit before this one when there is one, and to the visit's
    /// day or today, whichever comes first.
    public (string, string) ReportPeriod(Visit? visit)
    {
        // Days are yyyy-MM-dd strings, which ordinal comparison orders like dates, so through is
        // the earlier of the visit's day and today.
        var today = Today();
        var day = visit?.Day ?? today;
        var through = string.CompareOrdinal(day, today) < 0 ? day : today;
        // The visit itself is left out so DoctorReport.DefaultFrom cannot take it as its own
        // previous visit; without a visit no others are passed.
        IEnumerable<Visit> others = visit is not null
            ? _opened.Visits.Where(v => v.Id != visit.Id)
            : [];
        return (DoctorReport.DefaultFrom(others, day), through);
    }

    /// <summary>
    /// Needs a picker and an unlocked space. The PDF is built in memory, named after the end day
    /// and handed to the picker; the saved message appears only when the picker reports a place.
    /// </summary>
    public async Task MakeReportAsync(Visit? visit)
    {
        Touch();
        ReportMessage = "";
        if (Picker is not { } picker || !IsUnlocked)
            return;

        var (from, through) = ReportPeriod(visit);
        var pdf = ReportPdf(visit, from, through);
        var name = Loc.T("health.report.file", through);
        var saved = await picker.SaveFileAsync(Loc.T("health.report.title"), name, pdf, SaveKind.Pdf);
        if (saved is not null)
            ReportMessage = Loc.T("health.report.saved", saved);
    }

    /// <summary>
    /// Renders the sheet from ReportSheet inside an information frame titled with the report title.
    /// </summary>
    public byte[] ReportPdf(Visit? visit, string from, string through)
        => HealthReportPdf.Pdf(ReportSheet(visit, from, through),
                               SheetFrames.Info(Loc.T("health.report.title"), false));

    /// <summary>
    /// Builds the report model: header lines, then sections for pressure, body, glucose, medication
    /// and visit questions, each only when it has data, and a single placeholder section when none
    /// does.
    /// </summary>
    public HealthReportSheet ReportSheet(Visit? visit, string from, string through)
    {
        var person = Person;
        // The made-at moment goes to DoctorReport in invariant yyyy-MM-ddTHH:mm form, unaffected
        // by the app's culture.
        var now = Now().ToString("yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture);
        var data = DoctorReport.Make(person, _opened.Readings, _opened.Medications, _opened.Doses,
                                     from, through, now);

        var header = new List<string>();
        if (person is not null)
        {
            header.Add(person.Name);
            if (person.Born is { } born) header.Add(Loc.T("health.report.born", born));
            if (person.Height is { } height) header.Add(Loc.T("health.report.height", Num(height, 0)));
        }

        header.Add(Loc.T("health.report.period", Formats.Date(from), Formats.Date(through)));

        if (visit?.Doctor is { Length: > 0 })
            header.Add(Loc.T("health.report.for", visit.Doctor, Formats.Date(visit.Day)));

        header.Add(Loc.T("health.report.made", Formats.Date(Today())));

        // Charts place readings by time: start is midnight of the first day and end is midnight
        // after the last, so the whole last day is inside. Over a ten-day period, a reading at
        // noon on the third day gives 2.5 / 10 = 0.25.
        DateTime start = DateOnly.ParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToDateTime(TimeOnly.MinValue);
        DateTime end = DateOnly.ParseExact(through, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            .AddDays(1).ToDateTime(TimeOnly.MinValue);
        // Clamp puts readings outside the period on the chart's edges, and Math.Max keeps the
        // divisor at least one second.
        double Fraction(Reading r) => Math.Clamp((r.Moment.DateTime - start).TotalSeconds
            / Math.Max(1, (end - start).TotalSeconds), 0, 1);

        var sections = new List<HealthReportSection>();

        if (data.Pressure is { Count: > 0 } pressure)
        {
            var lines = new List<string>
            {
                Loc.T("health.summary.pressure", Num(pressure.Systolic, 0), Num(pressure.Diastolic, 0),
                      pressure.Count, pressure.OverTarget),
                Loc.T("health.report.target", person?.TargetSystolic ?? 135, person?.TargetDiastolic ?? 85),
            };
            // Added when either morning or evening has a value; Pair leaves a side blank when its
            // half is missing.
            if (pressure.MorningSystolic is not null || pressure.EveningSystolic is not null)
                lines.Add(Loc.T("health.report.mornEve", Pair(pressure.MorningSystolic, pressure.MorningDiastolic),
                                Pair(pressure.EveningSystolic, pressure.EveningDiastolic)));
            if (pressure.Pulse is { } pulse)
                lines.Add(Loc.T("health.report.pulse", Num(pulse, 0)));
            if (pressure.Afib > 0 || pressure.Irregular > 0)
                lines.Add(Loc.T("health.report.flags", pressure.Afib, pressure.Irregular));

            // Pulse points are kept only for readings that have one, as in the list chart.
            var chart = new HealthReportChart(
                [
                    new(Loc.T("health.value.systolic"), 0,
                        [.. data.PressureReadings.Select(r => (Fraction(r), (double)r.Systolic!.Value))]),
                    new(Loc.T("health.value.diastolic"), 1,
                        [.. data.PressureReadings.Select(r => (Fraction(r), (double)r.Diastolic!.Value))]),
                    new(Loc.T("health.value.pulse"), 2,
                        [.. data.PressureReadings.Where(r => r.Pulse is not null).Select(r => (Fraction(r), (double)r.Pulse!.Value))]),
                ],
                [person?.TargetSystolic ?? 135, person?.TargetDiastolic ?? 85],
                Formats.Date(from), Formats.Date(through));

            // One table row per day from DoctorReport, with morning and evening pairs, pulse and
            // the day's count.
            sections.Add(new(
                Loc.T("health.tab.pressure"),
                lines,
                chart,
                new(
                    [Loc.T("health.report.day"), Loc.T("health.report.morning"), Loc.T("health.report.evening"),
                     Loc.T("health.value.pulse"), Loc.T("health.report.count")],
                    [.. data.PressureDays.Select(d => (IReadOnlyList<string>)
                        [Formats.Date(d.Day), Pair(d.MorningSystolic, d.MorningDiastolic),
                         Pair(d.EveningSystolic, d.EveningDiastolic), Num(d.Pulse, 0), d.Count.ToString(Loc.Culture)])])));
        }

        if (data.LastBody is { } body)
        {
            var lines = new List<string>();
            // The weight change gets a plus when positive, formatted as Signed would.
            if (data.Weight is { } weight)
                lines.Add(Loc.T("health.summary.weight", Num(weight.Item1, 1), Num(weight.Item2, 1),
                                (weight.Item3 > 0 ? "+" : "") + Num(weight.Item3, 1)));
            lines.Add(Loc.T("health.report.lastBody", BodyText(body, person), When(body)));

            var weighed = data.BodyReadings.Where(r => r.Weight is not null).ToList();
            // Fewer than two weighed readings gives the body section no chart.
            HealthReportChart? chart = weighed.Count >= 2
                ? new(
                    [new(Loc.T("health.value.weight"), 0,
                         [.. weighed.Select(r => (Fraction(r), (double)r.Weight!.Value))])],
                    [], Formats.Date(from), Formats.Date(through))
                : null;
            sections.Add(new(Loc.T("health.tab.body"), lines, chart, null));
        }

        if (data.Glucose is { } glucose)
        {
            var lines = new List<string>
            {
                Loc.T("health.summary.glucose", Num(glucose.Average, 1), Num(glucose.Lowest, 1),
                      Num(glucose.Highest, 1), glucose.Count),
            };
            // Timings are ordered by their place in HealthReadings.GlucoseTimes; one not in that
            // list gets index -1 and comes first.
            foreach (var (when, average) in glucose.ByWhen.OrderBy(k => Array.IndexOf(HealthReadings.GlucoseTimes, k.Key)))
                lines.Add(Loc.T("health.report.glucoseWhen", GlucoseWhenText(when), Num(average, 1)));
            sections.Add(new(Loc.T("health.tab.glucose"), lines, null, null));
        }

        if (data.Plan.Count > 0 || data.Ended.Count > 0)
        {
            var lines = new List<string>();
            // A medication whose start equals the report's first day gets no started line.
            foreach (var m in data.Started.Where(m => m.From != from))
                lines.Add(Loc.T("health.report.started", m.Name, WhatText(m), Formats.Date(m.From)));
            foreach (var m in data.Ended)
                lines.Add(Loc.T("health.report.ended", m.Name, WhatText(m), Formats.Date(m.Until)));
            sections.Add(new(
                Loc.T("health.tab.medication"), lines, null,
                new(
                    [Loc.T("health.field.name"), Loc.T("health.report.what"), Loc.T("health.report.when"), Loc.T("health.report.taken")],
                    [.. data.Plan.Select(m =>
                    {
                        // The taken column shows taken out of due, and stays empty when
                        // DoctorReport has no adherence entry for that medication.
                        var adherence = data.Adherence.FirstOrDefault(a => a.Medication.Id == m.Id);
                        return (IReadOnlyList<string>)
                            [m.Name, WhatText(m),
                             m.AsNeeded ? DaysText(m) : string.Join(", ", m.Times) + ", " + DaysText(m),
                             adherence is null ? "" : Loc.T("health.report.takenOf", adherence.Taken, adherence.Due)];
                    })])));
        }

        // Each non-blank line of the visit's questions becomes one trimmed line of the section.
        if (visit?.Questions is { Length: > 0 })
            sections.Add(new(Loc.T("health.report.questions"),
                             [.. visit.Questions.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)],
                             null, null));

        // A report with no data still gets a body: one section that says there is nothing.
        if (sections.Count == 0)
            sections.Add(new(Loc.T("health.report.nothingTitle"), [Loc.T("health.report.nothing")], null, null));

        return new(Loc.T("health.report.title"), header, sections, Loc.T("health.report.footer"));
    }

    /// <summary>
    /// Both values or nothing; 128.4 and 81.5 give 128/82, since halves round away from zero.
    /// </summary>
    private static string Pair(decimal? systolic, decimal? diastolic)
        => systolic is not null && diastolic is not null
            ? Num(systolic, 0) + "/" + Num(diastolic, 0)
            : "";
}
