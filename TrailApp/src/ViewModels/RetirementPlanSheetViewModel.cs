/*
 * Loads a stored plan, or a default new one, into text fields and row collections, and writes them
 * back after checking them. TakeBalance asks the balances function passed to Open for the groups
 * of the year before the first year and pairs each group with a wealth group. ApplyBalance totals
 * those pairings into the wealth and mortgage rows and remembers the choices in _map. SaveAsync
 * either inserts a new plan with a fixed set of starter lines or saves changes to the stored one,
 * and ConfirmDeleteAsync removes a plan's lines and then the plan. Open must run first, because
 * the commands use the plan, accounts and balances function it stores.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Trail.Data;
using Trail.Engine.Ledger;
using TrailApp.Localization;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>The sheet for making or changing a retirement plan: its title, years and people, its starting wealth by group, its mortgages, and the balance sheet that wealth may be taken from.</summary>
public partial class RetirementPlanSheetViewModel : EditSheet
{
    /// <summary>
    /// Four choices with values 1 to 4; the default, Depths[1], has the value 2.
    /// </summary>
    public static IReadOnlyList<Choice<int>> Depths { get; } =
        [.. Enumerable.Range(1, 4).Select(d => new Choice<int>(d, Loc.T("retirement.depth", d)))];

    /// <summary>Called once the plan has been saved or deleted.</summary>
    private readonly Func<Task> _saved;
    /// <summary>
    /// Null means the sheet is making a new plan: SaveAsync inserts instead of updating, and
    /// ConfirmDeleteAsync does nothing.
    /// </summary>
    private StoredRetirementPlan? _plan;
    private IReadOnlyList<Account> _accounts = Array.Empty<Account>();
    /// <summary>
    /// Returns no groups until Open supplies the real function, so TakeBalance before Open shows
    /// the empty note.
    /// </summary>
    private Func<int, int, IReadOnlyList<RetirementBalanceGroup>> _balances = static (_, _) => Array.Empty<RetirementBalanceGroup>();
    /// <summary>
    /// Maps a balance group name to the wealth group it feeds. Open copies it from the plan, and
    /// SaveAsync stores it as WealthMap.
    /// </summary>
    private Dictionary<string, RetirementWealthGroup> _map = new();

    public RetirementPlanSheetViewModel(Func<Task> saved) => _saved = saved;

    [ObservableProperty] public partial bool IsNew { get; set; }
    [ObservableProperty] public partial string Title { get; set; } = "";
    [ObservableProperty] public partial string FirstYearText { get; set; } = "";
    [ObservableProperty] public partial string YearsText { get; set; } = "";
    [ObservableProperty] public partial string Person1 { get; set; } = "";
    [ObservableProperty] public partial string Person2 { get; set; } = "";
    [ObservableProperty] public partial Choice<int> GroupDepth { get; set; } = Depths[1];
    [ObservableProperty] public partial string Currency { get; set; } = "";
    [ObservableProperty] public partial string Note { get; set; } = "";
    [ObservableProperty] public partial string Message { get; set; } = "";
    [ObservableProperty] public partial bool IsConfirmingDelete { get; set; }

    public ObservableCollection<WealthGroupRow> Wealth { get; } = [];
    public ObservableCollection<MortgageRow> Mortgages { get; } = [];
    [NotAnEdit] public ObservableCollection<BalanceMapRow> BalanceRows { get; } = [];
    [ObservableProperty, NotAnEdit] public partial bool IsTakingBalance { get; set; }
    [ObservableProperty, NotAnEdit] public partial string BalanceLabel { get; set; } = "";
    [ObservableProperty, NotAnEdit] public partial string BalanceNote { get; set; } = "";

    /// <summary>Opens the sheet for a given plan, or for a new one starting next year.</summary>
    public void Open(StoredRetirementPlan? plan, IReadOnlyList<Account> accounts,
        Func<int, int, IReadOnlyList<RetirementBalanceGroup>> balances, string home)
    {
        _plan = plan;
        _accounts = accounts;
        _balances = balances;
        IsNew = plan is null;

        // A new plan starts the year after today, in the home currency, with the other defaults of
        // RetirementPlanInfo.
        var p = plan?.Plan ?? new RetirementPlanInfo { FirstYear = Writes.Today.Year + 1, Currency = home };

        Title = p.Title;
        FirstYearText = p.FirstYear.ToString(CultureInfo.InvariantCulture);
        YearsText = p.Years.ToString(CultureInfo.InvariantCulture);
        Person1 = p.Person1;
        Person2 = p.Person2;
        // A stored depth outside 1 to 4 falls back to depth 2.
        GroupDepth = Depths.FirstOrDefault(d => d.Value == p.GroupDepth) ?? Depths[1];

        // A plan with no per-group wealth but an Opening figure shows that figure as short-term
        // wealth with zero return.
        var wealth = p.Wealth.Count > 0
            ? p.Wealth
            : p.Opening is { } cash
                ? new Dictionary<RetirementWealthGroup, RetirementWealthStart> { [RetirementWealthGroup.ShortTerm] = new(cash, 0m) }
                : p.Wealth;

        Wealth.Clear();
        // One row for every group except Mortgages, which is edited as separate rows below. Groups
        // with no stored start get blank text.
        foreach (var group in Enum.GetValues<RetirementWealthGroup>().Where(g => g != RetirementWealthGroup.Mortgages))
            Wealth.Add(wealth.TryGetValue(group, out var start)
                ? new WealthGroupRow(group, Writes.Figure(start.Opening), Percent(start.Return))
                : new WealthGroupRow(group, "", ""));

        Mortgages.Clear();
        // Mortgages with an empty id get a new one, so every row has its own id, and SaveAsync
        // keeps that id.
        foreach (var m in RetirementPlans.MortgagesOf(p))
            Mortgages.Add(NewMortgage(m.Id == Guid.Empty ? Guid.CreateVersion7() : m.Id, m.Name, Writes.Figure(m.Opening), Percent(m.Rate)));
        // At least one mortgage row is always shown; RemoveMortgage keeps this by blanking the
        // last row instead of removing it.
        if (Mortgages.Count == 0)
            Mortgages.Add(NewMortgage(Guid.CreateVersion7(), "", "", ""));

        _map = new Dictionary<string, RetirementWealthGroup>(p.WealthMap);
        BalanceRows.Clear();
        IsTakingBalance = false;
        BalanceNote = "";
        BalanceLabel = Loc.T("retirement.fromBalance", p.FirstYear - 1);
        Currency = p.Currency ?? home;
        Note = p.Note;
        Message = "";
        IsConfirmingDelete = false;
        IsOpen = true;
    }

    /// <summary>
    /// Zero shows as blank. Other rates keep up to three decimals, so 2.12345 shows as "2.123" and
    /// 5 as "5".
    /// </summary>
    private static string Percent(decimal rate) => rate == 0m ? "" : rate.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Each row is given RemoveMortgage, so its remove action calls back into this sheet.
    /// </summary>
    private MortgageRow NewMortgage(Guid id, string name, string opening, string rate) =>
        new(id, name, opening, rate, RemoveMortgage);

    [RelayCommand]
    private void AddMortgage() => Mortgages.Add(NewMortgage(Guid.CreateVersion7(), "", "", ""));

    private void RemoveMortgage(MortgageRow row)
    {
        if (Mortgages.Count > 1) Mortgages.Remove(row);
        else { row.Name = ""; row.OpeningText = ""; row.RateText = ""; }
    }

    [RelayCommand]
    private void TakeBalance()
    {
        // Invalid year text falls back to next year with no range check. NumberStyles.None also
        // rejects signs and separators.
        var firstYear = int.TryParse(FirstYearText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var first) ? first : Writes.Today.Year + 1;
        BalanceLabel = Loc.T("retirement.fromBalance", firstYear - 1);
        BalanceRows.Clear();
        // A mapping remembered from an earlier ApplyBalance wins over the guess from the group's
        // kind and name.
        foreach (var group in _balances(firstYear - 1, GroupDepth.Value))
            BalanceRows.Add(new BalanceMapRow(group, _map.TryGetValue(group.Group, out var g) ? g : RetirementPlans.GuessWealthGroup(group.Kind, group.Group)));
        BalanceNote = BalanceRows.Count == 0 ? Loc.T("retirement.balanceNone") : Loc.T("retirement.balanceExplain");
        IsTakingBalance = true;
    }

    [RelayCommand]
    private void ApplyBalance()
    {
        foreach (var row in Wealth)
        {
            // Sums every balance row assigned to this group. A zero total blanks the row and
            // overwrites any figure typed there; for example, 1000 and 250.5 give 1250.50.
            var total = BalanceRows.Where(b => b.Into.Value == row.Group).Sum(b => b.Source.Amount);
            row.OpeningText = total == 0m ? "" : Writes.Figure(Balances.RoundCents(total));
        }
        // A balance row sent to mortgages becomes one entry per account when it has an account
        // split, otherwise one entry named by the group label for the full amount.
        var mortgages = BalanceRows.Where(b => b.Into.Value == RetirementWealthGroup.Mortgages)
            .SelectMany(b => b.Source.Accounts is { Count: > 0 } split ? split : new[] { new RetirementBalanceAccount(RetirementViewModel.GroupLabel(b.Source.Group), b.Source.Amount) })
            .ToList();
        // With no mortgage balance, the rows keep their names and rates, but their figures are
        // cleared.
        if (mortgages.Count == 0) foreach (var m in Mortgages) m.OpeningText = "";
        else
        {
            // The rows are rebuilt from the accounts. A matching old row keeps its id and rate,
            // and old rows that match nothing are dropped.
            var old = Mortgages.ToList();
            Mortgages.Clear();
            foreach (var account in mortgages)
            {
                // Matches by trimmed name, ignoring case. Failing that, a single unnamed old row
                // is reused when there is exactly one account.
                var match = old.FirstOrDefault(m => string.Equals(m.Name.Trim(), account.Name, StringComparison.CurrentCultureIgnoreCase))
                    ?? (mortgages.Count == 1 && old.Count == 1 && old[0].Name.Trim().Length == 0 ? old[0] : null);
                Mortgages.Add(NewMortgage(match?.Id ?? Guid.CreateVersion7(), account.Name, Writes.Figure(Balances.RoundCents(account.Amount)), match?.RateText ?? ""));
            }
        }
        foreach (var b in BalanceRows)
        {
            // A row with no choice removes its entry, so the next TakeBalance guesses again.
            if (b.Into.Value is { } g) _map[b.Source.Group] = g;
            else _map.Remove(b.Source.Group);
        }
        IsTakingBalance = false;
    }

    [RelayCommand]
    private void KeepWealth() => IsTakingBalance = false;

    [RelayCommand]
    private void Cancel() => Unsaved.Leave();

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The first year must be an unsigned whole number from 1900 to 2200.
        if (!int.TryParse(FirstYearText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var firstYear) || firstYear is < 1900 or > 2200)
        { Message = Loc.T("retirement.badYear"); return; }
        if (!int.TryParse(YearsText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var years) || years is < 1 or > RetirementPlans.MostYears)
        { Message = Loc.T("retirement.badYears", RetirementPlans.MostYears); return; }

        var wealth = new Dictionary<RetirementWealthGroup, RetirementWealthStart>();
        foreach (var row in Wealth)
        {
            // Blank rows are skipped, so that group is left out of the saved wealth. A return is
            // read only for rows that show one.
            if (row.OpeningText.Trim().Length == 0) continue;
            if (PostingSheetViewModel.ParseAmount(row.OpeningText) is not { } amount) { Message = Loc.T("problem.NoAmount"); return; }
            var rate = 0m;
            if (row.ShowsReturn && row.ReturnText.Trim().Length > 0)
            {
                if (PostingSheetViewModel.ParseAmount(row.ReturnText) is not { } typed) { Message = Loc.T("retirement.badReturn"); return; }
                rate = typed;
            }
            // The amount is rounded to cents; the rate is kept as typed.
            wealth[row.Group] = new RetirementWealthStart(Balances.RoundCents(amount), rate);
        }
        var mortgages = new List<RetirementMortgage>();
        foreach (var m in Mortgages)
        {
            if (m.OpeningText.Trim().Length == 0) continue;
            if (PostingSheetViewModel.ParseAmount(m.OpeningText) is not { } owed) { Message = Loc.T("problem.NoAmount"); return; }
            var rate = 0m;
            if (m.RateText.Trim().Length > 0)
            {
                if (PostingSheetViewModel.ParseAmount(m.RateText) is not { } typed) { Message = Loc.T("retirement.badRate"); return; }
                rate = typed;
            }
            mortgages.Add(new RetirementMortgage(m.Id, m.Name.Trim(), Balances.RoundCents(owed), rate));
        }
        // All mortgages together form the Mortgages wealth group, with a zero return.
        if (mortgages.Count > 0) wealth[RetirementWealthGroup.Mortgages] = new RetirementWealthStart(Balances.RoundCents(mortgages.Sum(m => m.Opening)), 0m);
        // The net opening adds the groups and subtracts those that IsDebt reports as debt. It is
        // null when no figure was entered at all.
        var opening = wealth.Count == 0 ? (decimal?)null : Balances.RoundCents(wealth.Sum(w => RetirementPlans.IsDebt(w.Key) ? -w.Value.Opening : w.Value.Opening));

        var info = new RetirementPlanInfo
        {
            Title = Title.Trim(),
            FirstYear = firstYear,
            Years = years,
            Person1 = Person1.Trim(),
            Person2 = Person2.Trim(),
            Currency = Writes.Upper(Currency),
            GroupDepth = GroupDepth.Value,
            Opening = opening,
            Wealth = wealth,
            Mortgages = mortgages,
            WealthMap = _map,
            Note = Note.Trim(),
        };

        // With no writer, the method returns quietly and the sheet stays open.
        await using var db = AppServices.OpenDb();
        var writer = AppServices.WriterFor(db);
        if (writer is null) return;

        if (_plan is null)
        {
            // A new plan gets starter lines with Order counting up from 1: Iv, Ahv and Bvg for
            // person 1 and then person 2 (orders 1 to 6), one expense line per group found in the
            // accounts at the chosen depth, earnings for each person, and a last other-income
            // line.
            var uid = await writer.AddAsync("retirementPlan", RetirementStore.PlanValues(info));
            var order = 0;
            foreach (var person in new[] { 1, 2 })
                foreach (var kind in new[] { RetirementLineKind.Iv, RetirementLineKind.Ahv, RetirementLineKind.Bvg })
                    await writer.AddAsync("retirementLine", RetirementStore.LineValues(uid, new RetirementLine { Kind = kind, Person = person, Order = ++order }));
            foreach (var group in RetirementPlans.ExpenseGroups(_accounts, info.GroupDepth))
                await writer.AddAsync("retirementLine", RetirementStore.LineValues(uid, new RetirementLine { Kind = RetirementLineKind.ExpenseGroup, Group = group, Order = ++order }));
            foreach (var person in new[] { 1, 2 })
                await writer.AddAsync("retirementLine", RetirementStore.LineValues(uid, new RetirementLine { Kind = RetirementLineKind.Earnings, Person = person, Order = ++order }));
            await writer.AddAsync("retirementLine", RetirementStore.LineValues(uid, new RetirementLine { Kind = RetirementLineKind.OtherIncome, Order = ++order }));
        }
        else
        {
            // An existing plan passes its stored values as the old state next to the new ones; its
            // lines are not touched here.
            await Writes.SaveAsync(writer, "retirementPlan", _plan.Uid, RetirementStore.PlanValues(_plan.Plan).ToDictionary(), RetirementStore.PlanValues(info));
        }
        // The sheet is closed before the callback runs.
        IsOpen = false;
        await _saved();
    }

    /// <summary>
    /// Only asks for confirmation; ConfirmDeleteAsync does the work, and KeepPlan backs out.
    /// </summary>
    [RelayCommand]
    private void Delete() => IsConfirmingDelete = true;

    [RelayCommand]
    private void KeepPlan() => IsConfirmingDelete = false;

    [RelayCommand]
    private async Task ConfirmDeleteAsync()
    {
        if (_plan is null) return;
        await using var db = AppServices.OpenDb();
        var writer = AppServices.WriterFor(db);
        if (writer is null) return;
        // Deletes the lines loaded with the plan, and then the plan itself.
        foreach (var line in _plan.Lines) await writer.DeleteAsync("retirementLine", line.Id);
        await writer.DeleteAsync("retirementPlan", _plan.Uid);
        IsOpen = false;
        await _saved();
    }
}
