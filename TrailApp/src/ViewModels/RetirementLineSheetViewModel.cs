/*
 * Backs the edit sheet for a single line of a stored retirement plan. Open copies the plan and the
 * line, or defaults for a new one, into text and choice properties. Most edits then call Refresh,
 * which uses Read to turn the fields into a RetirementLine and expands it over the plan's years
 * into a preview. The Shows* properties follow Kind and Rhythm; they decide which inputs appear
 * and also which of them Read keeps, so hidden values are dropped. SaveAsync and DeleteAsync write
 * through a database writer, close the sheet and then await the callback given at construction, so
 * Open must come first.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Sync;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>
/// The sheet for one line of the retirement plan.
/// <para>
/// The line itself is most of what can be returned: the time it runs, where the
/// money goes, and the figures a year at a time.
/// </para>
/// </summary>
public partial class RetirementLineSheetViewModel : EditSheet
{
    /// <summary>
    /// Awaited after a successful save or delete, once IsOpen is already false.
    /// </summary>
    private readonly Func<Task> _saved;
    /// <summary>
    /// Starts as an empty plan so Read and Refresh have a plan and a line list before the first
    /// Open.
    /// </summary>
    private StoredRetirementPlan _plan = new(Guid.Empty, new RetirementPlanInfo(), Array.Empty<RetirementLine>());
    /// <summary>
    /// Null while a new line is edited; Read takes Id and Order from it, and SaveAsync adds rather
    /// than updates when it is null.
    /// </summary>
    private RetirementLine? _line;
    /// <summary>
    /// False while Open assigns the fields; every change handler calls Refresh, which returns early
    /// until this is set, so no preview is built from a half-loaded sheet.
    /// </summary>
    private bool _ready;

    public RetirementLineSheetViewModel(Func<Task> saved)
    {
        _saved = saved;

        // The first entry carries a null month and stands for no month; the twelve after it carry
        // 1 to 12, and the year 2000 only serves to build a date for the month name.
        Months = [new MonthChoice(null, Loc.T("budget.noMonth")), .. Enumerable.Range(1, 12).Select(m => new MonthChoice(m, Formats.MonthName(new DateOnly(2000, m, 1))))];
    }

    /// <summary>The kinds a line can be.</summary>
    public static IReadOnlyList<Choice<RetirementLineKind>> Kinds { get; } =
        [.. Enum.GetValues<RetirementLineKind>().Select(k => new Choice<RetirementLineKind>(k, RetirementViewModel.KindLabel(k)))];

    /// <summary>The rhythms a line can keep.</summary>
    public static IReadOnlyList<Choice<RetirementRhythm>> Rhythms { get; } =
        [.. Enum.GetValues<RetirementRhythm>().Select(r => new Choice<RetirementRhythm>(r, Loc.T($"retirement.rhythm.{r}")))];

    /// <summary>Who a line is about.</summary>
    [NotAnEdit]
    public ObservableCollection<Choice<int?>> Persons { get; } = new();

    /// <summary>The groups already in the plan, to choose one to add to.</summary>
    [NotAnEdit]
    public ObservableCollection<string> Groups { get; } = new();

    /// <summary>The months to choose from.</summary>
    [NotAnEdit]
    public IReadOnlyList<MonthChoice> Months { get; }

    /// <summary>The plan's years, one editable figure each.</summary>
    public ObservableCollection<OverrideCell> Overrides { get; } = new();

    /// <summary>
    /// Set by Open from whether a line was passed; OnKindChanged uses it to default the person only
    /// on new lines.
    /// </summary>
    [ObservableProperty]
    public partial bool IsNew { get; set; }

    [ObservableProperty]
    public partial Choice<RetirementLineKind> Kind { get; set; } = Kinds[0];

    [ObservableProperty]
    public partial Choice<int?> Person { get; set; } = null!;

    [ObservableProperty]
    public partial string Group { get; set; } = null!;

    [ObservableProperty]
    public partial string Title { get; set; } = "";

    [ObservableProperty]
    public partial string AmountText { get; set; } = "";

    [ObservableProperty]
    public partial Choice<RetirementRhythm> Rhythm { get; set; } = Rhythms[1];

    [ObservableProperty]
    public partial bool Thirteenth { get; set; }

    [ObservableProperty]
    public partial string FromYearText { get; set; } = "";

    [ObservableProperty]
    public partial MonthChoice FromMonth { get; set; } = null!;

    [ObservableProperty]
    public partial string ToYearText { get; set; } = "";

    [ObservableProperty]
    public partial MonthChoice ToMonth { get; set; } = null!;

    [ObservableProperty]
    public partial string ChangeText { get; set; } = "";

    [ObservableProperty]
    public partial string Note { get; set; } = "";

    [ObservableProperty]
    public partial bool ShowOverrides { get; set; }

    [ObservableProperty]
    public partial string Message { get; set; } = "";

    [ObservableProperty]
    public partial string Preview { get; set; } = "";

    /// <summary>
    /// Besides the picker's visibility, Read stores Person only when this is true, otherwise null.
    /// </summary>
    public bool ShowsPerson =>
        RetirementPlans.IsPersonal(Kind.Value) || Kind.Value is RetirementLineKind.OtherIncome or RetirementLineKind.OtherExpense;

    public bool ShowsGroup => Kind.Value == RetirementLineKind.ExpenseGroup;

    public bool ShowsTitle => Kind.Value != RetirementLineKind.ExpenseGroup;

    /// <summary>
    /// When false, Read stores Thirteenth as false whatever the checkbox says.
    /// </summary>
    public bool ShowsThirteenth => Rhythm.Value == RetirementRhythm.Monthly && Kind.Value != RetirementLineKind.Transfer;

    /// <summary>
    /// A one-off line has no end; Read clears ToYear and ToMonth for it.
    /// </summary>
    public bool ShowsEnd => Rhythm.Value != RetirementRhythm.Once;

    /// <summary>
    /// Read stores a change of 0 for one-off lines.
    /// </summary>
    public bool ShowsChange => Rhythm.Value != RetirementRhythm.Once;

    // ── Where the wealth goes, and where it comes from ─────────────

    public bool ShowsInto => Kind.Value is RetirementLineKind.PensionCapital or RetirementLineKind.Pillar3aCapital;

    /// <summary>The wealth a line pays into.</summary>
    public static IReadOnlyList<Choice<RetirementWealthGroup>> Intos { get; } =
        [.. new[] { RetirementWealthGroup.ShortTerm, RetirementWealthGroup.LongTerm, RetirementWealthGroup.House }.Select(g => new Choice<RetirementWealthGroup>(g, RetirementViewModel.WealthLabel(g)))];

    /// <summary><see cref="RetirementLine.Into"/> — what the line does not carry is the plan's own wealth.</summary>
    [ObservableProperty]
    public partial Choice<RetirementWealthGroup> Into { get; set; } = Intos[0];

    /// <summary>
    /// Only Pillar 3a capital lines pick a source; Read stores From only when the source is not
    /// Pillar 3a, so Pillar 3a is kept as null.
    /// </summary>
    public bool ShowsSource => Kind.Value == RetirementLineKind.Pillar3aCapital;

    /// <summary>The wealth a withdrawal comes out of.</summary>
    public static IReadOnlyList<Choice<RetirementWealthGroup>> Sources { get; } =
        [.. new[] { RetirementWealthGroup.Pillar3a, RetirementWealthGroup.LongTerm }.Select(g => new Choice<RetirementWealthGroup>(g, RetirementViewModel.WealthLabel(g)))];

    [ObservableProperty]
    public partial Choice<RetirementWealthGroup> Source { get; set; } = Sources[0];

    /// <summary>
    /// For transfers, Read takes both From and To from Direction, ahead of Into and Source.
    /// </summary>
    public bool ShowsDirection => Kind.Value == RetirementLineKind.Transfer;

    /// <summary>Where a transfer runs.</summary>
    public static IReadOnlyList<Choice<(RetirementWealthGroup From, RetirementWealthGroup To)>> Directions { get; } =
        [.. new (RetirementWealthGroup, RetirementWealthGroup)[]
            {
                (RetirementWealthGroup.ShortTerm, RetirementWealthGroup.LongTerm), (RetirementWealthGroup.LongTerm, RetirementWealthGroup.ShortTerm),
                (RetirementWealthGroup.Pillar3a, RetirementWealthGroup.LongTerm),
                (RetirementWealthGroup.ShortTerm, RetirementWealthGroup.Credits), (RetirementWealthGroup.Credits, RetirementWealthGroup.ShortTerm),
            }.Select(d => new Choice<(RetirementWealthGroup, RetirementWealthGroup)>(d, RetirementViewModel.TransferLabel(d.Item1, d.Item2)))];

    [ObservableProperty]
    public partial Choice<(RetirementWealthGroup From, RetirementWealthGroup To)> Direction { get; set; } = Directions[0];

    [NotAnEdit]
    public ObservableCollection<Choice<Guid>> MortgageChoices { get; } = new();

    [ObservableProperty]
    public partial Choice<Guid> Mortgage { get; set; } = null!;

    /// <summary>
    /// With zero or one mortgage there is nothing to pick, so the picker stays hidden and Read
    /// stores Mortgage as null.
    /// </summary>
    public bool ShowsMortgage =>
        Kind.Value == RetirementLineKind.Amortisation && MortgageChoices.Count > 1;

    public bool ShowsConverts => Kind.Value == RetirementLineKind.Bvg;

    [ObservableProperty]
    public partial bool Converts { get; set; }

    [ObservableProperty]
    public partial string ConvertedText { get; set; } = "";

    /// <summary>
    /// Read parses ConvertedText only when this is true, so a BVG line that does not convert stores
    /// no converted amount.
    /// </summary>
    public bool ShowsConverted => ShowsConverts && Converts;

    /// <summary>
    /// Opens the sheet — for a line already in the plan, or <c>null</c> for a new one.
    /// <para>
    /// <paramref name="groups"/> are the groups already in the plan, offered as the
    /// ones to add to.
    /// </para>
    /// </summary>
    public void Open(StoredRetirementPlan plan, RetirementLine? line, IReadOnlyList<string> groups)
    {
        // Cleared first so the setters below skip Refresh and OnKindChanged does not change the
        // person.
        _ready = false;
        _plan = plan;
        _line = line;
        IsNew = line == null;
        // A new line starts out as an other-expense line.
        var l = line ?? new RetirementLine { Kind = RetirementLineKind.OtherExpense };

        // Rebuilt on each open because the names come from the plan; null means both persons.
        Persons.Clear();
        Persons.Add(new Choice<int?>(null, Loc.T("retirement.both")));
        Persons.Add(new Choice<int?>(1, RetirementViewModel.PersonName(plan.Plan, 1)));
        Persons.Add(new Choice<int?>(2, RetirementViewModel.PersonName(plan.Plan, 2)));

        Groups.Clear();
        foreach (var g in groups) Groups.Add(g);
        // The line's own group is added if it is missing, so the picker can still show it.
        if (l.Group.Length > 0 && !Groups.Contains(l.Group)) Groups.Add(l.Group);

        // Kinds and Rhythms hold every enum value, so these lookups find the stored value; Persons
        // holds only null, 1 and 2, so a stored person outside these makes First throw.
        Kind = Kinds.First(k => k.Value == l.Kind);
        Person = Persons.First(p => p.Value == l.Person);
        // An empty group falls back to the first known group, or null when there is none; Read
        // then reports that no group is chosen for an expense-group line.
        Group = l.Group.Length > 0 ? l.Group : Groups.FirstOrDefault()!;
        Title = l.Title;
        // A new line shows an empty amount rather than a zero.
        AmountText = line == null ? "" : Writes.Figure(l.Amount);
        Rhythm = Rhythms.First(r => r.Value == l.Rhythm);
        Thirteenth = l.Thirteenth;
        // Years are written invariantly so that Year can read them back unchanged.
        FromYearText = l.FromYear?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        FromMonth = Months.First(m => m.Month == l.FromMonth);
        ToYearText = l.ToYear?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "";
        ToMonth = Months.First(m => m.Month == l.ToMonth);
        // A zero change shows as empty; otherwise "0.##" writes, for example, 1.5 as "1.5" and 2
        // as "2".
        ChangeText = l.Change != 0 ? l.Change.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
        Note = l.Note;
        // A line without Into pays into short-term wealth, so null is matched as ShortTerm; any
        // other value not offered falls back to the first entry.
        Into = Intos.FirstOrDefault(i => i.Value == (l.Into ?? RetirementWealthGroup.ShortTerm)) ?? Intos[0];
        // Only Pillar 3a capital lines match their stored source; every other kind gets the
        // default.
        Source = Sources.FirstOrDefault(s => l.Kind == RetirementLineKind.Pillar3aCapital && s.Value == RetirementPlans.WithdrawnFrom(l)) ?? Sources[0];
        // Only transfers match their stored pair, and only if it is one of the five listed
        // directions.
        Direction = Directions.FirstOrDefault(d => l.Kind == RetirementLineKind.Transfer && d.Value == RetirementPlans.TransferOf(l)) ?? Directions[0];

        MortgageChoices.Clear();
        foreach (var m in RetirementPlans.MortgagesOf(plan.Plan))
            MortgageChoices.Add(new Choice<Guid>(m.Id, RetirementViewModel.MortgageLabel(plan.Plan, m)));
        // Keeps the line's mortgage, else the first one, else null when the plan has none.
        Mortgage = MortgageChoices.FirstOrDefault(c => c.Value == l.Mortgage) ?? MortgageChoices.FirstOrDefault()!;
        // ShowsMortgage depends on the choice count, which just changed without a property
        // notification, and Kind may have been set to the same value as before.
        OnPropertyChanged(nameof(ShowsMortgage));
        Converts = l.Converts;
        ConvertedText = l.Converted is { } converted ? Writes.Figure(converted) : "";
        Overrides.Clear();
        // One cell per plan year, filled from the line's overrides for that year; each cell gets
        // Refresh so that editing it updates the preview.
        foreach (var year in RetirementPlans.YearsOf(plan.Plan))
            Overrides.Add(new OverrideCell(year, year.ToString(System.Globalization.CultureInfo.InvariantCulture),
                l.Overrides.TryGetValue(year, out var figure) ? Writes.Figure(figure) : "", Refresh));
        // The panel opens by itself when the line already carries overrides.
        ShowOverrides = l.Overrides.Count > 0;

        Message = "";
        // Set before the single Refresh so the preview reflects the fully loaded sheet, and only
        // then is the sheet shown.
        _ready = true;
        Refresh();
        IsOpen = true;
    }

    /// <summary>Opens the years of the line's range to adjust one by one, or closes them again.</summary>
    [RelayCommand]
    private void ToggleOverrides() => ShowOverrides = !ShowOverrides;

    /// <summary>
    /// NumberStyles.None rejects signs and separators: "2031" gives 2031, while "-5" and "1850"
    /// give null, the latter being outside 1900 to 2200.
    /// </summary>
    private static int? Year(string text) =>
        int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var y) && y is >= 1900 and <= 2200
            ? y
            : null;

    /// <summary>
    /// Reads the sheet into a line — or says, and returns <c>null</c>, when something
    /// is wrong with it.
    /// </summary>
    private RetirementLine? Read(bool say)
    {
        // Each failing check overwrites problem, so when several fail, the message from the last
        // one is shown.
        string? problem = null;
        var amount = PostingSheetViewModel.ParseAmount(AmountText);
        // An empty amount is allowed and is stored as 0 through GetValueOrDefault below.
        if (AmountText.Trim().Length > 0 && amount == null) problem = Loc.T("problem.NoAmount");

        // Empty years are allowed and leave that end of the range open.
        if (FromYearText.Trim().Length > 0 && Year(FromYearText) is null) problem = Loc.T("retirement.badYear");
        if (ToYearText.Trim().Length > 0 && Year(ToYearText) is null) problem = Loc.T("retirement.badYear");
        var change = ChangeText.Trim().Length > 0 ? PostingSheetViewModel.ParseAmount(ChangeText) : null;
        if (ChangeText.Trim().Length > 0 && change == null) problem = Loc.T("retirement.badChange");
        // A group is required only for expense-group lines.
        if (ShowsGroup && string.IsNullOrWhiteSpace(Group)) problem = Loc.T("retirement.noGroupChosen");

        var converted = ShowsConverted && ConvertedText.Trim().Length > 0 ? PostingSheetViewModel.ParseAmount(ConvertedText) : null;
        if (ShowsConverted && ConvertedText.Trim().Length > 0 && converted == null) problem = Loc.T("problem.NoAmount");

        // Refresh passes false so a preview never sets Message; SaveAsync passes true.
        if (problem != null) { if (say) Message = problem; return null; }

        // One-off lines drop the end and the yearly change below.
        var once = Rhythm.Value == RetirementRhythm.Once;

        // A new line keeps Guid.Empty as its Id; the amount loses its sign through Math.Abs; a
        // month is kept only when its year is; overrides come only from cells whose Hit is set,
        // and their text is assumed to parse. The Order of a new line is one past the highest in
        // the plan, for example 6 after orders 1, 2 and 5, or 1 for an empty plan.
        return new RetirementLine
        {
            Id = _line?.Id ?? Guid.Empty,
            Kind = Kind.Value,
            Person = ShowsPerson ? Person?.Value : null,
            Group = ShowsGroup ? Group.Trim() : "",
            Title = ShowsTitle ? Title.Trim() : "",
            Amount = Balances.RoundCents(Math.Abs(amount.GetValueOrDefault())),
            Rhythm = Rhythm.Value,
            Thirteenth = ShowsThirteenth && Thirteenth,
            FromYear = Year(FromYearText),
            FromMonth = Year(FromYearText) is not null ? FromMonth.Month : null,
            ToYear = once ? null : Year(ToYearText),
            ToMonth = once || Year(ToYearText) is null ? null : ToMonth.Month,
            Change = once ? 0 : change.GetValueOrDefault(),
            Overrides = Overrides.Where(o => o.Hit)
                .ToDictionary(o => o.Month, o => Balances.RoundCents(PostingSheetViewModel.ParseAmount(o.Text)!.Value)),
            Note = Note.Trim(),
            Into = ShowsDirection ? Direction.Value.To : ShowsInto && Into.Value != RetirementWealthGroup.ShortTerm ? Into.Value : null,
            From = ShowsDirection ? Direction.Value.From : ShowsSource && Source.Value != RetirementWealthGroup.Pillar3a ? Source.Value : null,
            Mortgage = ShowsMortgage ? Mortgage?.Value : null,
            Converts = ShowsConverts && Converts,
            Converted = converted is { } full ? Balances.RoundCents(Math.Abs(full)) : null,
            // A line added later comes after the ones already there.
            Order = _line?.Order ?? (_plan.Lines.Count > 0 ? _plan.Lines.Max(x => x.Order) + 1 : 1),
        };
    }

    /// <summary>What a line will come to in each year of the plan — shown as it is read.</summary>
    private void Refresh()
    {
        // The change handlers also fire while Open is loading; this guard skips them.
        if (!_ready) return;
        var line = Read(false);
        // Invalid input clears the preview instead of leaving an older one standing.
        if (line == null) { Preview = ""; return; }
        var figures = RetirementPlans.ExpandLine(line, _plan.Plan);
        // The figures are read by position, one per year of YearsOf, and written as whole numbers
        // in the display culture, for example "2031: 24,000".
        Preview = string.Join(" · ", RetirementPlans.YearsOf(_plan.Plan).Select((y, i) => $"{y}: {figures[i].ToString("N0", Loc.Culture)}"));
    }

    /// <summary>
    /// Every visibility flag here depends on Kind, so each is raised again.
    /// </summary>
    partial void OnKindChanged(Choice<RetirementLineKind> value)
    {
        OnPropertyChanged(nameof(ShowsPerson));
        OnPropertyChanged(nameof(ShowsGroup));
        OnPropertyChanged(nameof(ShowsTitle));
        OnPropertyChanged(nameof(ShowsInto));
        OnPropertyChanged(nameof(ShowsSource));
        OnPropertyChanged(nameof(ShowsDirection));
        OnPropertyChanged(nameof(ShowsThirteenth));
        OnPropertyChanged(nameof(ShowsMortgage));
        OnPropertyChanged(nameof(ShowsConverts));
        OnPropertyChanged(nameof(ShowsConverted));
        // When a new line switches to a personal kind while "both" is chosen, the first person is
        // picked; this is skipped during Open.
        if (_ready && IsNew && RetirementPlans.IsPersonal(value.Value) && Person?.Value is null)
            Person = Persons.FirstOrDefault(p => p.Value == 1)!;
        Refresh();
    }

    partial void OnAmountTextChanged(string value) => Refresh();

    /// <summary>
    /// Rhythm decides the thirteenth payment, the end and the yearly change.
    /// </summary>
    partial void OnRhythmChanged(Choice<RetirementRhythm> value)
    {
        OnPropertyChanged(nameof(ShowsThirteenth));
        OnPropertyChanged(nameof(ShowsEnd));
        OnPropertyChanged(nameof(ShowsChange));
        Refresh();
    }

    partial void OnThirteenthChanged(bool value) => Refresh();

    partial void OnFromYearTextChanged(string value) => Refresh();

    partial void OnFromMonthChanged(MonthChoice value) => Refresh();

    partial void OnToYearTextChanged(string value) => Refresh();

    partial void OnToMonthChanged(MonthChoice value) => Refresh();

    partial void OnChangeTextChanged(string value) => Refresh();

    /// <summary>
    /// Only the visibility of the converted amount changes; no preview is recomputed here.
    /// </summary>
    partial void OnConvertsChanged(bool value) => OnPropertyChanged(nameof(ShowsConverted));

    // ── Bindings ───────────────────────────────────────────────────

    [RelayCommand]
    private void Cancel() => Unsaved.Leave();

    /// <summary>
    /// Reads with messages on, so an invalid sheet stays open and shows the problem.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        var line = Read(true);
        if (line == null) return;

        await using var db = AppServices.OpenDb();
        // Without a writer the save stops quietly, and the sheet stays open.
        if (AppServices.WriterFor(db) is not { } writer) return;

        // A new line is added; an existing one is saved with its stored values and its edited
        // values built the same way.
        var values = RetirementStore.LineValues(_plan.Uid, line);
        if (_line == null) await writer.AddAsync("retirementLine", values);
        else await Writes.SaveAsync(writer, "retirementLine", _line.Id, RetirementStore.LineValues(_plan.Uid, _line), values);

        // Closed before the callback runs, so whatever the callback refreshes sees the sheet gone.
        IsOpen = false;
        await _saved();
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // A line that was never saved has nothing to delete.
        if (_line == null) return;
        await using var db = AppServices.OpenDb();
        if (AppServices.WriterFor(db) is not { } writer) return;
        await writer.DeleteAsync("retirementLine", _line.Id);

        IsOpen = false;
        await _saved();
    }
}
