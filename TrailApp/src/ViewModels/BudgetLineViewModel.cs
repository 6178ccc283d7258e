/*
 * Holds one budget line's editable fields. They are seeded from a stored line, or left blank when
 * the line is null, using the account, holding and month choices passed in. Edits to the account,
 * amount, rhythm, months or override cells go through Changed. Changed rebuilds the line through
 * Line, recomputes the FallsIn and YearText summary, and then calls the caller's callback. The
 * _ready flag keeps constructor assignments from firing that path, and the constructor calls
 * Refresh once at its end.
 */
namespace TrailApp.ViewModels;


using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Trail.Engine;
using Trail.Engine.Ledger;

using Localization;

/// <summary>One budget line, editable in place — its account, rhythm and months.</summary>
public partial class BudgetLineViewModel : ObservableObject {

    /// <summary>
    /// Caller's callback, run after Refresh on each edit once construction has finished.
    /// </summary>
    private readonly Action _changed;
    /// <summary>
    /// False while the constructor assigns properties, so their change hooks return early in
    /// Changed.
    /// </summary>
    private readonly bool _ready;

    public BudgetLineViewModel(Guid? uid, AccountBudgetLine? line, IReadOnlyList<AccountChoice> accounts, IReadOnlyList<AccountChoice> holding,
        IReadOnlyList<MonthChoice> months, int year, Action changed) {
        _changed = changed;
        Uid = uid;
        Accounts = accounts;
        Holding = holding;
        Months = months;

        Account  = accounts.FirstOrDefault(a => a.Account.Number == line?.Account);
        AmountText = line is null ? "" : Writes.Figure(line.Amount);
        // First, not FirstOrDefault: Rhythms and the month list must each hold a choice for every
        // stored value, or construction throws. A new line takes the engine's default rhythm; the
        // month list holds the null choice.
        Rhythm   = Categories.Rhythms.First(c => c.Value == (line?.Rhythm ?? BudgetRhythm.Monthly));
        StartMonth = months.First(m => m.Month == line?.StartMonth);
        FromMonth  = months.First(m => m.Month == line?.FromMonth);
        ToMonth    = months.First(m => m.Month == line?.ToMonth);
        // A stored Via with no matching holding choice, including a null one, falls back to
        // holding[0].
        Via      = holding.FirstOrDefault(a => a.Account.Number == line?.Via) ?? holding[0];
        Note     = line?.Note ?? "";

        var cells = new List<OverrideCell>();
        // One cell for each month 1 to 12, labelled from the given year. Its text is prefilled
        // from the stored override, and each cell edit runs Changed.
        cells.AddRange(Enumerable.Range(1, 12).Select(m =>
            new OverrideCell(m, Formats.MonthShort(new DateOnly(year, m, 1)),
                line?.Overrides.TryGetValue(m, out var v) == true ? Writes.Figure(v) : "", () => Changed())));
        Overrides = [.. cells];
        // For a null line the comparison is null, which is not true, so the override panel starts
        // hidden.
        ShowOverrides = line?.Overrides.Count > 0;

        // Set only after every field is assigned, so the summary is computed once here rather than
        // on each assignment.
        _ready = true;
        Refresh();
    }

    /// <summary>Null for a line the user is composing now.</summary>
    public Guid? Uid { get; }

    public IReadOnlyList<AccountChoice> Accounts { get; }
    public IReadOnlyList<AccountChoice> Holding { get; }
    public IReadOnlyList<MonthChoice> Months { get; }
    public IReadOnlyList<Choice<BudgetRhythm>> Rhythms => Categories.Rhythms;
    public IReadOnlyList<OverrideCell> Overrides { get; }

    [ObservableProperty] private AccountChoice? account;
    [ObservableProperty] private string amountText = "";
    [ObservableProperty] private Choice<BudgetRhythm> rhythm;
    [ObservableProperty] private MonthChoice startMonth;
    [ObservableProperty] private MonthChoice fromMonth;
    [ObservableProperty] private MonthChoice toMonth;
    [ObservableProperty] private AccountChoice via;
    [ObservableProperty] private string note = "";
    [ObservableProperty] private bool showOverrides;
    [ObservableProperty] private string fallsIn = "";
    [ObservableProperty] private string yearText = "";

    /// <summary>
    /// Monthly and Mingled take no start month, and Line then stores StartMonth as null.
    /// </summary>
    public bool HasStartMonth => Rhythm.Value is not BudgetRhythm.Monthly and not BudgetRhythm.Mingled;

    partial void OnAccountChanged(AccountChoice? value) => Changed();
    partial void OnAmountTextChanged(string value) => Changed();
    /// <summary>
    /// HasStartMonth is computed from Rhythm, so the view must be told it may have changed.
    /// </summary>
    partial void OnRhythmChanged(Choice<BudgetRhythm> value) {
        OnPropertyChanged(nameof(HasStartMonth));
        Changed();
    }
    partial void OnStartMonthChanged(MonthChoice value) => Changed();
    partial void OnFromMonthChanged(MonthChoice value) => Changed();
    partial void OnToMonthChanged(MonthChoice value) => Changed();

    [RelayCommand] private void ToggleOverrides() => ShowOverrides = !ShowOverrides;

    private void Changed() {
        if (!_ready) return;
        Refresh();
        _changed();
    }

    /// <summary>The line as it stands on the screen, or null when there is nothing to keep on it.</summary>
    public AccountBudgetLine? Line {
        // With no account chosen there is nothing to keep. An unparseable amount becomes 0, and
        // override cells whose text does not parse, such as empty ones, are left out.
        get {
            if (Account is null) return null;
            var line = new AccountBudgetLine {
                Account   = Account.Account.Number,
                Amount    = Balances.RoundCents(PostingSheetViewModel.ParseAmount(AmountText) ?? 0m),
                Rhythm    = Rhythm.Value,
                StartMonth = HasStartMonth ? StartMonth.Month : null,
                FromMonth = FromMonth.Month,
                ToMonth   = ToMonth.Month,
                Note      = Note.Trim(),
                Overrides = Overrides.Where(o => PostingSheetViewModel.ParseAmount(o.Text) is not null)
                    .ToDictionary(o => o.Month, o => Balances.RoundCents(PostingSheetViewModel.ParseAmount(o.Text)!.Value)),
                Via = Via.Account.Number == 0 ? null : Via.Account.Number,
            };
            return line;
        }
    }

    /// <summary>
    /// Expands the line into per-month amounts indexed from 0. For other rhythms, FallsIn names
    /// each month with a nonzero amount: nonzero values at indices 2 and 8 give the names of months
    /// 3 and 9 joined by " · ".
    /// </summary>
    private void Refresh() {
        var line = Line;
        if (line is null) { FallsIn = YearText = ""; return; }
        var amounts = Budget.ExpandBudgetLine(line);
        // The year is fixed because only the month's short name is used.
        string Name(int m) => Formats.MonthShort(new DateOnly(2000, m, 1));
        FallsIn = line.Rhythm switch {
            BudgetRhythm.Monthly or BudgetRhythm.Mingled => Budget.HasBudgetRange(line)
                ? Name(line.FromMonth ?? 1) + " - " + Name(line.ToMonth ?? 12) : "",
            _ => string.Join(" · ", amounts.Select((v, i) => v != 0 ? Name(i + 1) : null).OfType<string>()),
        };
        // The year total is the sum of the twelve expanded amounts.
        YearText = Formats.Money(amounts.Sum());
    }
}
