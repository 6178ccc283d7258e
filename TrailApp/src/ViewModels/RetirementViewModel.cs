/*
 * Drives the retirement page. ShowAsync takes the ledger, the budgets, the home currency, a
 * converter, the edit right and a change callback, then loads the stored plans and rebuilds the
 * plan and compare lists. Choosing a plan, toggling comparison or ticking a compare box runs Fill.
 * Fill rebuilds YearHeads and Rows from one plan's yearly overview, with an optional reference
 * column for the prior year, or from a comparison of the ticked plans. The plan, line and prefill
 * sheets report saves through SavedAsync, which reloads and then calls the change callback.
 * Printing turns the current Rows and YearHeads into a sheet and saves it as a PDF.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using TrailApp.Localization;
using TrailApp.Services;
using Trail.Data;
using Trail.Engine.Ledger;
using Trail.Print;
using Trail.Print.Sheets;
using Trail.Sync;

namespace TrailApp.ViewModels;

/// <summary>Retirement planning: plans, the yearly table, comparing plans and
/// printing.</summary>
public partial class RetirementViewModel : ViewModelBase
{
    /// <summary>
    /// One choice per stored plan, in the order the store returns them, rebuilt on each load with
    /// the label from PlanLabel.
    /// </summary>
    public ObservableCollection<RetirementPlanChoice> Plans { get; } = [];

    /// <summary>
    /// Column heads of the table: one per plan year, with the reference head inserted first in
    /// single-plan view or a sum head appended in comparison. Their count matches the cells of
    /// every row except headings, which carry none.
    /// </summary>
    public ObservableCollection<string> YearHeads { get; } = [];

    /// <summary>
    /// The rows of the shown table in display order; Fill clears and rebuilds them, and SheetOf
    /// prints them as they stand.
    /// </summary>
    public ObservableCollection<RetirementRowItem> Rows { get; } = [];

    /// <summary>Plans to compare — one tick box each (a list entry).</summary>
    public ObservableCollection<RetirementCompareChoice> CompareChoices { get; } = [];

    /// <summary>The plan being edited or copied.</summary>
    public RetirementPlanSheetViewModel PlanSheet { get; }

    /// <summary>Adding or editing one line.</summary>
    public RetirementLineSheetViewModel LineSheet { get; }

    /// <summary>Filling the plan from the budget or the actuals.</summary>
    public RetirementPrefillViewModel Prefill { get; }

    /// <summary>
    /// Changing it runs Fill through OnSelectedPlanChanged; Current looks the plan up by its Uid.
    /// </summary>
    [ObservableProperty] private RetirementPlanChoice? _selectedPlan;

    /// <summary>Whether <see cref="SelectedPlan"/> has a plan at all.</summary>
    [ObservableProperty] private bool _hasPlan;

    /// <summary>More than one plan exists.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsPlanChoice))]
    private bool _hasSeveral;

    /// <summary>Whether the current plan may be edited — ledger writes.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsEditing))]
    private bool _canEdit;

    /// <summary>Whether the chosen plans are compared instead of one plan shown.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowsEditing), nameof(ShowsPlanChoice))]
    private bool _isComparing;

    /// <summary>The plan choice shows when there are several plans and none
    /// are compared.</summary>
    public bool ShowsPlanChoice => HasSeveral && !IsComparing;

    /// <summary>The editing controls show when editing is allowed and nothing
    /// is compared.</summary>
    public bool ShowsEditing => CanEdit && !IsComparing;

    /// <summary>
    /// Set by Fill and FillComparison: the plan title, a general heading when it has none, or the
    /// comparison heading.
    /// </summary>
    [ObservableProperty] private string _heading = "";

    /// <summary>
    /// Text under the heading: the opening balance or the currency summary, with the reference note
    /// appended when a reference year is shown.
    /// </summary>
    [ObservableProperty] private string _note = "";

    /// <summary>
    /// Warnings joined by spaces, empty when none apply; also printed in the sheet footer.
    /// </summary>
    [ObservableProperty] private string _warning = "";

    /// <summary>
    /// Outcome of printing, either the saved path or the error text; cleared by Fill and before
    /// each print.
    /// </summary>
    [ObservableProperty] private string _message = "";

    /// <summary>The text of the button that fills the plan from a budget, with
    /// the budget's year.</summary>
    [ObservableProperty] private string _budgetLabel = "";

    /// <summary>Whether a budget exists to fill the plan from.</summary>
    [ObservableProperty] private bool _hasBudgetSource;

    /// <summary>
    /// Button text for filling from actuals, naming ActualsYear; set on each single-plan Fill.
    /// </summary>
    [ObservableProperty] private string _actualsLabel = "";

    /// <summary>
    /// True only after Fill has put a reference cell before each row; SheetOf reads it to tell the
    /// sheet whether a reference column leads.
    /// </summary>
    private bool _hasReference;
    /// <summary>
    /// Plans as last read from the database; Current, the comparison and both choice lists resolve
    /// Uids against it.
    /// </summary>
    private IReadOnlyList<StoredRetirementPlan> _plans = [];
    /// <summary>
    /// Accounts and postings handed in by ShowAsync; empty until then.
    /// </summary>
    private Trail.Engine.Ledger.LedgerData _ledger = new([], []);
    /// <summary>
    /// Budgets from ShowAsync, matched to years through Budget.BudgetYearOf for the reference year
    /// and the prefill source.
    /// </summary>
    private IReadOnlyList<StoredBudget> _budgets = [];
    /// <summary>
    /// Home currency, used when a plan has none and for the whole comparison.
    /// </summary>
    private string _home = "CHF";
    /// <summary>
    /// Amount converter passed on to the reference year, the balance groups and the actuals
    /// prefill; until ShowAsync sets it, every amount comes back unchanged.
    /// </summary>
    private Func<decimal, string, decimal?> _convert = static (amount, _) => amount;
    /// <summary>
    /// Host callback run after each save; a no-op until ShowAsync sets it.
    /// </summary>
    private Func<Task> _changed = static () => Task.CompletedTask;
    /// <summary>
    /// The reference-year note from the last single-plan Fill, kept apart from Note so the print
    /// footer can list it on its own line.
    /// </summary>
    private string _referenceNote = "";

    /// <summary>
    /// Each sheet gets SavedAsync, so a save in any of them reloads the plans and then notifies the
    /// host.
    /// </summary>
    public RetirementViewModel()
    {
        PlanSheet = new(SavedAsync);
        LineSheet = new(SavedAsync);
        Prefill = new(SavedAsync);
    }

    /// <summary>
    /// Null when nothing is chosen or when the chosen Uid is no longer among the loaded plans.
    /// </summary>
    public StoredRetirementPlan? Current =>
        _plans.FirstOrDefault(p => p.Uid == SelectedPlan?.Uid);

    /// <summary>
    /// Every change of the selection rebuilds the table.
    /// </summary>
    partial void OnSelectedPlanChanged(RetirementPlanChoice? value) => Fill();

    /// <summary>Takes the ledger data and loads the plans.</summary>
    public async Task ShowAsync(Trail.Engine.Ledger.LedgerData ledger, IReadOnlyList<StoredBudget> budgets, string home, Func<decimal, string, decimal?> convert, bool canEdit, Func<Task> changed)
    {
        // Stored before loading, since LoadAsync and the Fill it leads to read these fields.
        _ledger = ledger;
        _budgets = budgets;
        _home = home;
        _convert = convert;
        CanEdit = canEdit;
        _changed = changed;
        await LoadAsync();
    }

    /// <summary>
    /// Reads the plans, rebuilds both choice lists and re-selects; it ends in a Fill, either
    /// directly or through the selection change.
    /// </summary>
    private async Task LoadAsync()
    {
        // The connection is disposed as soon as the plans are read, before any list is touched.
        await using (var db = AppServices.OpenDb())
        {
            _plans = await RetirementStore.RetirementPlansAsync(db);
        }

        // Taken before the lists are rebuilt, so the same plan can be found again by its Uid.
        var selected = SelectedPlan?.Uid;
        Plans.Clear();
        foreach (var p in _plans)
        {
            Plans.Add(new(p.Uid, PlanLabel(p.Plan)));
        }

        // The choice survives a reload the way the page choice does.
        var excluded = CompareChoices.Where(c => !c.IsChecked).Select(c => c.Uid).ToHashSet();
        // Only plans unticked before stay unticked; a plan not seen before, such as a fresh copy,
        // starts ticked.
        CompareChoices.Clear();
        foreach (var p in _plans)
        {
            // Each choice is handed Fill, the method that redraws the table, as a callback.
            CompareChoices.Add(new(p.Uid, PlanLabel(p.Plan), Fill) { IsChecked = !excluded.Contains(p.Uid) });
        }

        // Comparing needs two plans; with fewer, for example after a delete, the view falls back
        // to the single plan.
        if (_plans.Count < 2)
        {
            IsComparing = false;
        }

        // Keeps the earlier plan when its Uid is still loaded, else takes the last plan; with no
        // plans at all this is null.
        var chosen = Plans.FirstOrDefault(p => p.Uid == selected) ?? Plans.LastOrDefault();
        if (chosen == SelectedPlan)
        {
            // Nothing to re-take — taking the same choice again fires nothing.
            Fill();
        }
        else
        {
            // The setter runs OnSelectedPlanChanged, which fills the table.
            SelectedPlan = chosen;
        }
    }

    /// <summary>
    /// The last year is FirstYear + Years - 1, so title "Base", FirstYear 2025 and Years 20 give
    /// "Base (2025-2044)".
    /// </summary>
    private static string PlanLabel(RetirementPlanInfo plan) =>
        $"{(plan.Title.Length > 0 ? plan.Title : Loc.T("retirement.untitled"))} ({plan.FirstYear}-{plan.FirstYear + plan.Years - 1})";

    /// <summary>The name of one person, falling back to the word for it.</summary>
    public static string PersonName(RetirementPlanInfo plan, int? person) => person switch
    {
        1 => plan.Person1.Length > 0 ? plan.Person1 : Loc.T("retirement.person1"),
        2 => plan.Person2.Length > 0 ? plan.Person2 : Loc.T("retirement.person2"),
        _ => "",
    };

    /// <summary>What a row is called — its title if it has one, else its kind.</summary>
    public static string RowLabel(RetirementPlanInfo plan, RetirementLineKind kind, int? person, string group, string title)
    {
        // An expense group row is named by its group; other income or expense rows use their title
        // when they have one; anything else, including titled rows of other kinds, falls back to
        // the kind's text.
        var what = kind switch
        {
            RetirementLineKind.ExpenseGroup => GroupLabel(group),
            RetirementLineKind.OtherIncome or RetirementLineKind.OtherExpense when title.Length > 0 => title,
            _ => KindLabel(kind),
        };
        // A row bound to a person appends that person's name, or the word for person 1 or 2 when
        // the name is empty.
        return person is null ? what : $"{what} {PersonName(plan, person)}";
    }

    /// <summary>
    /// The text is looked up by the enum member's name, so each kind needs a matching key.
    /// </summary>
    public static string KindLabel(RetirementLineKind kind) => Loc.T($"retirement.kind.{kind}");

    /// <summary>
    /// Like KindLabel, keyed by the wealth group's name.
    /// </summary>
    public static string WealthLabel(RetirementWealthGroup group) => Loc.T($"retirement.wealthGroup.{group}");

    /// <summary>
    /// Known pairs get their own text; any other pair gets the generic text built from both group
    /// labels.
    /// </summary>
    public static string TransferLabel(RetirementWealthGroup from, RetirementWealthGroup into) => (from, into) switch
    {
        (RetirementWealthGroup.ShortTerm, RetirementWealthGroup.LongTerm) => Loc.T("retirement.transfer.toLongTerm"),
        (RetirementWealthGroup.LongTerm, RetirementWealthGroup.ShortTerm) => Loc.T("retirement.transfer.toShortTerm"),
        (RetirementWealthGroup.Pillar3a, RetirementWealthGroup.LongTerm) => Loc.T("retirement.transfer.pillar3aToLongTerm"),
        (RetirementWealthGroup.ShortTerm, RetirementWealthGroup.Credits) => Loc.T("retirement.transfer.repayCredits"),
        (RetirementWealthGroup.Credits, RetirementWealthGroup.ShortTerm) => Loc.T("retirement.transfer.borrowCredits"),
        _ => Loc.T("retirement.transfer.between", WealthLabel(from), WealthLabel(into)),
    };

    public static string MortgageLabel(RetirementPlanInfo plan, RetirementMortgage mortgage)
    {
        // Only an unnamed mortgage gets a numbered label.
        if (mortgage.Name.Length > 0)
        {
            return mortgage.Name;
        }
        // Position among the plan's mortgages, counted from 1, so the second gets number 2; a
        // mortgage not found counts as the first.
        var index = RetirementPlans.MortgagesOf(plan).ToList().FindIndex(m => m.Id == mortgage.Id);
        return Loc.T("retirement.mortgageN", index < 0 ? 1 : index + 1);
    }

    /// <summary>
    /// Up to three decimals with trailing zeros dropped: 1.25 gives "1.25 %" and 2.500 gives "2.5
    /// %".
    /// </summary>
    public static string Rate(decimal rate) => $"{rate.ToString("0.###", Loc.Culture)} %";

    /// <summary>
    /// Spaces go around each slash, so "Home/Energy" reads "Home / Energy"; the empty group gets
    /// its own label.
    /// </summary>
    public static string GroupLabel(string group) =>
        group.Length == 0 ? Loc.T("retirement.noGroup") : group.Replace("/", " / ", StringComparison.Ordinal);

    /// <summary>What one line is called in the list: its kind, its amount and the years it runs.</summary>
    public static string PartLabel(RetirementLine line)
    {
        // A month shows only with a year: 2030 alone gives "2030", with month 3 it gives "3.2030",
        // and no year gives an empty string.
        static string At(int? year, int? month) => year is null
            ? ""
            : month is null ? $"{year}" : $"{month}.{year}";

        var from = At(line.FromYear, line.FromMonth);
        var to = At(line.ToYear, line.ToMonth);
        // The span reads as the whole plan when neither end is set, the start alone for a one-time
        // amount, "until" or "since" when one end is missing, a single value when both ends match,
        // and otherwise "3.2030 - 2035".
        var years = from.Length == 0 && to.Length == 0
            ? Loc.T("retirement.wholePlan")
            : line.Rhythm == RetirementRhythm.Once ? from
            : from.Length == 0 ? Loc.T("retirement.until", to)
            : to.Length == 0 ? Loc.T("retirement.since", from)
            : from == to ? from : $"{from} - {to}";
        var amount = Formats.Money(line.Amount);
        var rhythm = Loc.T($"retirement.rhythm.{line.Rhythm}");
        // Other income and other expense lines carry their title in the row label already, so it is not
        // repeated on the part.
        var labelled = line.Title.Length > 0 && line.Kind is not (RetirementLineKind.OtherIncome or RetirementLineKind.OtherExpense);
        // When the line has a growth rate and is not one-time, WithChange wraps the whole text in
        // the interest-on form.
        return WithChange(labelled ? $"{line.Title}: {years} · {amount} {rhythm}" : $"{years} · {amount} {rhythm}", line);
    }

    /// <summary>A wealth group's label, with its return when it has one.
    /// Debts never take one.</summary>
    public static string WealthLabelWithReturn(RetirementPlanInfo plan, RetirementWealthGroup group) =>
        !RetirementPlans.IsDebt(group) && plan.Wealth.TryGetValue(group, out var start) && start.Return != 0m
            ? Loc.T("retirement.interestOn", WealthLabel(group), Rate(start.Return))
            : WealthLabel(group);

    /// <summary>A line's label with its growth rate, when it has one — and not
    /// for a one-time amount.</summary>
    public static string WithChange(string label, RetirementLine line) =>
        line.Change == 0m || line.Rhythm == RetirementRhythm.Once
            ? label
            : Loc.T("retirement.interestOn", label, Rate(line.Change));

    /// <summary>One cell per year; a zero stays blank.</summary>
    private static IReadOnlyList<RetirementCell> Cells(IEnumerable<decimal> values, bool signed = false)
    {
        // Each value becomes one cell without decimals in the app culture; the negative flag is
        // raised only when signed is set, and the last flag marks it as a year cell rather than
        // the reference cell.
        var cells = new List<RetirementCell>();
        cells.AddRange(values.Select(v => new RetirementCell(v == 0 ? "" : v.ToString("N0", Loc.Culture), signed && v < 0, false)));
        return cells;
    }

    /// <summary>
    /// Rebuilds the whole table from the current state for either view. It runs on a selection
    /// change, on reload and on a compare toggle, and it is handed to each compare choice.
    /// </summary>
    private void Fill()
    {
        Rows.Clear();
        YearHeads.Clear();
        // Reset first so a view without a reference column never keeps the flag of an earlier
        // fill.
        _hasReference = false;
        Message = "";
        // Set here for both views; ShowsPlanChoice follows from it.
        HasSeveral = Plans.Count > 1;
        var current = Current;
        HasPlan = current is not null;
        // Comparison also needs a selected plan; with none, the empty state shows even while
        // IsComparing is set.
        if (current is not null && IsComparing)
        {
            FillComparison();
            return;
        }
        if (current is null)
        {
            Heading = Loc.T("retirement.heading");
            Note = Loc.T("retirement.none");
            Warning = "";
            HasBudgetSource = false;
            return;
        }

        var plan = current.Plan;
        Heading = plan.Title.Length > 0 ? plan.Title : Loc.T("retirement.heading");
        // Expense groups at the plan's depth, taken from the ledger accounts and passed into the
        // overview.
        var groups = RetirementPlans.ExpenseGroups(_ledger.Accounts, plan.GroupDepth);
        var table = RetirementPlans.Overview(plan, current.Lines, groups.ToArray());

        foreach (var year in table.Years)
        {
            YearHeads.Add($"{year}");
        }

        // Rows get the line opener only when editing is allowed, so a read-only view builds rows
        // with no action.
        var open = CanEdit ? (Action<RetirementLine>)OpenLine : null;
        // Null when the prior year has neither income nor expenses; every prior-value lookup below
        // then yields nothing.
        var reference = ReferenceOf(plan);
        _referenceNote = "";
        _hasReference = false;

        // The prior year's amount of each row, set beside it once the table stands.
        var before = new Dictionary<RetirementRowItem, decimal>();
        // Assigned only once the main blocks are built; the Transfers helper reads it, so that
        // helper may only run after that point.
        List<RetirementRow> transfers;

        // Adds the row and, when a prior-year amount is given, remembers it against that row for
        // the reference column.
        void Add(RetirementRowItem item, decimal? then)
        {
            Rows.Add(item);
            if (then is { } value)
            {
                before[item] = value;
            }
        }

        // Year-end amount of a wealth group in the reference year, or null without a reference or
        // without that group.
        decimal? WealthPrior(RetirementWealthGroup group) =>
            reference?.WealthEnd.TryGetValue(group, out var value) == true ? value : null;

        // Adds one row per transfer pair. A row made of one line shows that line's growth and
        // opens it; a row of several lines lists each line as a part below. Transfer rows get no
        // prior amount.
        void Transfers()
        {
            foreach (var row in transfers)
            {
                // The pair of groups is read from the row's first line.
                var (from, into) = RetirementPlans.TransferOf(row.Lines[0]);
                var label = TransferLabel(from, into);
                if (row.Lines.Count == 1)
                {
                    label = WithChange(label, row.Lines[0]);
                }
                Rows.Add(new(RetirementRowKind.Row, label, Cells(row.Years), row.Lines.Count == 1 ? row.Lines[0] : null, open));
                if (row.Lines.Count > 1)
                {
                    foreach (var line in row.Lines)
                    {
                        Rows.Add(new(RetirementRowKind.Part, PartLabel(line), Cells(RetirementPlans.ExpandLine(line, plan)), line, open));
                    }
                }
            }
        }

        // Set after the expenses block so the next heading, or the surplus row when no block
        // follows, starts a new page.
        var pageBreak = false;
        // Blocks run in enum order; transfers are left out here and placed after the wealth or
        // result rows.
        foreach (var block in Enum.GetValues<RetirementBlock>().Where(b => b != RetirementBlock.Transfers))
        {
            var section = table.Rows.Where(r => r.Block == block).ToList();
            // Interest belongs only to the expenses block, so that block is drawn even without
            // rows whenever interest exists.
            var interest = block == RetirementBlock.Expenses ? table.Interest : null;
            if (section.Count == 0 && interest is null)
            {
                continue;
            }

            Add(new(RetirementRowKind.Heading, BlockLabel(block), Cells([]))
            {
                StartsPage = block == RetirementBlock.Expenses || pageBreak,
            }, null);
            // The pending break is used up by this heading.
            pageBreak = false;

            // With mortgages in the plan, the reference year's mortgage interest
            // groups are set beside the mortgage interest row instead.
            var orphaned = interest?.Mortgages is { Count: > 0 } && reference is not null
                ? reference.Expenses.Keys.Where(RetirementPlans.IsMortgageInterestGroup).ToHashSet()
                : new HashSet<string>();
            // The reference amounts of those groups are summed and rounded to cents and become the
            // prior value of the mortgage interest row; null when there are none.
            var orphanTotal = orphaned.Count > 0 ? Balances.RoundCents(orphaned.Sum(g => reference!.Expenses[g])) : (decimal?)null;

            foreach (var row in section)
            {
                // Such a row's prior amount moves to the interest row, and the row is dropped
                // entirely when all its years are zero.
                var orphan = row.Kind == RetirementLineKind.ExpenseGroup && orphaned.Contains(row.Group);
                if (orphan && row.Years.All(v => v == 0m))
                {
                    continue;
                }
                var label = RowLabel(plan, row.Kind, row.Person, row.Group, row.Title);
                // Growth shows on the row only when a single line makes it up; with several lines
                // each part shows its own.
                if (row.Lines.Count == 1)
                {
                    label = WithChange(label, row.Lines[0]);
                }
                // A row whose group was not found gets a marked label, and the same flag is passed
                // into the row item.
                if (row.GroupMissing)
                {
                    label = Loc.T("retirement.groupMissing", label);
                }
                // Capital tax is shown with the sign turned, on the row and on each of its parts.
                var cells = row.Kind == RetirementLineKind.CapitalTax
                    ? row.Years.Select(v => -v)
                    : row.Years;
                // Only expense group rows that are not orphans take a prior amount, and only when
                // the reference year has that group.
                Add(new(RetirementRowKind.Row, label, Cells(cells, true), row.Lines.Count == 1 ? row.Lines[0] : null, open, row.GroupMissing), row.Kind is RetirementLineKind.ExpenseGroup && !orphan && reference?.Expenses.TryGetValue(row.Group, out var old) == true ? old : null);
                if (row.Lines.Count > 1)
                {
                    foreach (var line in row.Lines)
                    {
                        // Each part expands its own line over the plan years and turns the sign
                        // for capital tax as its row does.
                        Rows.Add(new(RetirementRowKind.Part, PartLabel(line), Cells(RetirementPlans.ExpandLine(line, plan).Select(v => row.Kind == RetirementLineKind.CapitalTax ? -v : v), true), line, open, false));
                    }
                }
            }

            if (interest is not null)
            {
                // With one mortgage the rate sits in the row label; with several, a total row is
                // followed by one part per mortgage at its own rate. Either way the orphaned
                // reference amount goes beside the total.
                if (interest.Mortgages.Count == 1)
                {
                    Add(new(RetirementRowKind.Row, Loc.T("retirement.interestOn", Loc.T("retirement.mortgageInterest"), Rate(interest.Mortgages[0].Rate)), Cells(interest.MortgageTotal, true)), orphanTotal);
                }
                else if (interest.Mortgages.Count > 1)
                {
                    Add(new(RetirementRowKind.Row, Loc.T("retirement.mortgageInterest"), Cells(interest.MortgageTotal, true)), orphanTotal);
                    foreach (var mortgage in interest.Mortgages)
                    {
                        Rows.Add(new(RetirementRowKind.Part, Loc.T("retirement.interestOn", MortgageLabel(plan, mortgage.Mortgage), Rate(mortgage.Rate)), Cells(mortgage.Years, true)));
                    }
                }
                // Credit interest gets its own row, with no prior amount.
                if (interest.Credits is { } credits)
                {
                    Rows.Add(new(RetirementRowKind.Row, Loc.T("retirement.interestOn", Loc.T("retirement.creditInterest"), Rate(credits.Rate)), Cells(credits.Years, true)));
                }
            }

            // Income and expense totals get the reference totals beside them; other blocks get
            // none.
            var total = new RetirementRowItem(RetirementRowKind.Total, Loc.T("retirement.total", BlockLabel(block)), Cells(table.Totals[block], true));
            Add(total, block switch
            {
                RetirementBlock.Income => reference?.Income,
                RetirementBlock.Expenses => reference?.ExpenseTotal,
                _ => null,
            });
            if (block == RetirementBlock.Expenses)
            {
                // What follows the expenses starts on a new page.
                pageBreak = true;
            }
        }

        // The surplus starts a new page when it directly follows the expenses block.
        Add(new(RetirementRowKind.Result, Loc.T("retirement.surplus"), Cells(table.Surplus, true)) { StartsPage = pageBreak }, reference?.Result);
        // The prior change is shown only when the plan tracks wealth groups.
        Add(new(RetirementRowKind.Result, Loc.T("retirement.change"), Cells(table.Change, true)), table.Groups is null ? null : reference?.WealthChange);

        transfers = table.Rows.Where(r => r.Block == RetirementBlock.Transfers).ToList();
        var groupTable = table.Groups;
        // With wealth groups the section lists returns, transfers, then assets and debts by group;
        // without them only the end wealth and any transfers follow.
        if (groupTable is not null)
        {
            Rows.Add(new(RetirementRowKind.Heading, Loc.T("retirement.wealth"), Cells([])) { StartsPage = true });
            // The returns row is left out when every year's return is zero.
            if (groupTable.Returns.Any(r => r != 0m))
            {
                Rows.Add(new(RetirementRowKind.Row, Loc.T("retirement.returns"), Cells(groupTable.Returns, true)));
            }
            Transfers();

            // Assets first, then debts, each closed by its own total.
            foreach (var debts in new[] { false, true })
            {
                var all = Enum.GetValues<RetirementWealthGroup>().Where(g => RetirementPlans.IsDebt(g) == debts).ToList();
                foreach (var group in all)
                {
                    // A group shows when the plan lists it in its wealth, when any year ends
                    // non-zero, or when the reference year ends it non-zero.
                    var relevant = plan.Wealth.ContainsKey(group)
                        || groupTable.End[group].Any(v => v != 0m)
                        || WealthPrior(group) is { } prior && prior != 0m;
                    if (!relevant)
                    {
                        continue;
                    }
                    // Wealth rows open no line; the short-term row is flagged when it falls below
                    // zero in some year.
                    Add(new(RetirementRowKind.Row, WealthLabelWithReturn(plan, group), Cells(groupTable.End[group], true), null, null, group == RetirementWealthGroup.ShortTerm && groupTable.ShortTermBelowZero.Count > 0), WealthPrior(group));
                    // Mortgage debt is broken down into one part per mortgage with its balance.
                    if (group == RetirementWealthGroup.Mortgages && groupTable.Mortgages is { } mortgageItems)
                    {
                        foreach (var (mortgage, balance) in mortgageItems)
                        {
                            Rows.Add(new(RetirementRowKind.Part, MortgageLabel(plan, mortgage), Cells(balance, true)));
                        }
                    }
                }
                // The prior total sums the reference year-end of every group of that kind,
                // counting missing ones as zero: short term 10,000 and long term 50,000 give
                // 60,000.
                Add(new(RetirementRowKind.Total, debts ? Loc.T("retirement.debts") : Loc.T("retirement.assets"), Cells(debts ? groupTable.Debts : groupTable.Assets, true)), reference is null ? null : all.Sum(g => WealthPrior(g) ?? 0m));
            }
            // Prior net worth is every reference asset minus every reference debt, so assets of
            // 80,000 and a 30,000 mortgage give 50,000.
            Add(new(RetirementRowKind.Result, Loc.T("retirement.netWorth"), Cells(groupTable.NetWorth, true)), reference is null ? null : reference.WealthEnd.Sum(w => RetirementPlans.IsDebt(w.Key) ? -w.Value : w.Value));
        }
        else
        {
            // Without wealth groups the overview may still give an end wealth per year.
            if (table.WealthEnd is { } wealthEnd)
            {
                Rows.Add(new(RetirementRowKind.Result, Loc.T("retirement.wealthEnd"), Cells(wealthEnd, true)));
            }
            if (transfers.Count > 0)
            {
                Rows.Add(new(RetirementRowKind.Heading, BlockLabel(RetirementBlock.Transfers), Cells([])) { StartsPage = true });
                Transfers();
            }
        }

        // The plan's own currency wins, with the home currency as the fallback.
        var currency = plan.Currency ?? _home;
        Note = plan.Opening is { } opening
            ? Loc.T("retirement.noteOpening", Formats.Money(opening, currency))
            : Loc.T("retirement.summary", currency);

        // Warnings are collected in this order and joined into one text; year lists inside them
        // are comma-separated.
        var warnings = new List<string>();
        if (table.CoupleOverlapYears.Count > 0)
        {
            warnings.Add(Loc.T("retirement.coupleOverlap", string.Join(", ", table.CoupleOverlapYears)));
        }
        if (table.Rows.Any(r => r.GroupMissing))
        {
            warnings.Add(Loc.T("retirement.groupsMissing"));
        }
        // Transfers shown without wealth groups get their own warning.
        if (groupTable is null && transfers.Count > 0)
        {
            warnings.Add(Loc.T("retirement.transfersWithoutGroups"));
        }
        // The list pattern matches only a non-empty list of years.
        if (groupTable?.ShortTermBelowZero is [_, ..] below)
        {
            warnings.Add(Loc.T("retirement.shortBelowZero", string.Join(", ", below)));
        }
        Warning = string.Join(" ", warnings);

        if (reference is not null)
        {
            // The reference year comes first, its amount before each row's years.
            YearHeads.Insert(0, ReferenceHead(reference));
            _hasReference = true;
            // Every row except headings gets one leading reference cell, blank when no prior
            // amount was stored, so all rows line up under the inserted head.
            foreach (var row in Rows)
            {
                if (row.IsHeading)
                {
                    continue;
                }
                // The reference cell flags negative amounts and sets its last flag to mark itself
                // as the reference cell; the row's year cells follow.
                row.Cells = [before.TryGetValue(row, out var was) ? new RetirementCell(was == 0 ? "" : was.ToString("N0", Loc.Culture), was < 0, true) : new RetirementCell("", false, true), .. row.Cells];
            }
            _referenceNote = ReferenceNote(reference);
            Note = $"{Note} {_referenceNote}";
        }

        // The latest budget not after the plan's first year; filling from it is offered only when
        // editing is allowed.
        var source = BudgetSource(plan);
        HasBudgetSource = CanEdit && source is not null;
        // Names the budget's year, or 0 when that year cannot be read.
        BudgetLabel = source is null ? "" : Loc.T("retirement.fromBudget", Budget.BudgetYearOf(source.Budget) ?? 0);
        ActualsLabel = Loc.T("retirement.fromActuals", ActualsYear);
    }

    /// <summary>The year before the plan, from its budget and bookings — null
    /// when it has neither income nor expenses.</summary>
    private RetirementReference? ReferenceOf(RetirementPlanInfo plan)
    {
        // For a plan starting in 2030 the reference year is 2029, its budget is the 2029 one, and
        // the 2028 budget is passed as the previous one.
        var prior = plan.FirstYear - 1;
        var budget = _budgets.FirstOrDefault(b => Budget.BudgetYearOf(b.Budget) == prior)?.Budget;
        var before = _budgets.FirstOrDefault(b => Budget.BudgetYearOf(b.Budget) == prior - 1)?.Budget;
        // With no budget for the prior year, the budget lines are empty and the closed month
        // defaults to 12.
        var reference = RetirementPlans.Reference(
            RollingYears.RollingYear(budget?.Lines ?? [], _ledger.Accounts, _ledger.Postings, prior, budget?.ClosedThrough ?? 12, new()
            {
                Convert = _convert,
                Via = budget?.Via,
                Previous = before is null ? null : new(before.Lines, before.ClosedThrough, before.Via),
            }),
            plan.GroupDepth,
            plan.WealthMap);
        // A prior year with no income and no expenses gives no reference column.
        return reference.Income == 0m && reference.ExpenseTotal == 0m ? null : reference;
    }

    /// <summary>The head of the reference column — budget, actuals or both.</summary>
    private static string ReferenceHead(RetirementReference reference) => reference.ClosedThrough switch
    {
        0 => Loc.T("retirement.referenceHeadBudget", reference.Year),
        12 => Loc.T("retirement.referenceHeadActual", reference.Year),
        _ => Loc.T("retirement.referenceHeadMixed", reference.Year),
    };

    /// <summary>The note that says which year the reference column shows and
    /// how far it is booked.</summary>
    private static string ReferenceNote(RetirementReference reference) => reference.ClosedThrough switch
    {
        0 => Loc.T("retirement.referenceBudget", reference.Year),
        12 => Loc.T("retirement.referenceActual", reference.Year),
        _ => Loc.T("retirement.referenceMixed", reference.Year, Formats.MonthName(new(reference.Year, reference.ClosedThrough, 1))),
    };

    /// <summary>Cells that may be missing; a missing or zero amount stays blank.</summary>
    private static IReadOnlyList<RetirementCell> Cells(IEnumerable<decimal?> values)
    {
        var cells = new List<RetirementCell>();
        // A missing value compares as not below zero, so it is never flagged negative; these are
        // all year cells, not the reference cell.
        cells.AddRange(values.Select(v => new RetirementCell(v is null or 0 ? "" : v.Value.ToString("N0", Loc.Culture), v < 0, false)));
        return cells;
    }

    /// <summary>
    /// Builds the comparison: one section per figure, a row per ticked plan, years as columns and a
    /// trailing sum column.
    /// </summary>
    private void FillComparison()
    {
        Heading = Loc.T("retirement.compareHeading");
        Warning = "";
        HasBudgetSource = false;

        // Ticked choices in list order, dropping any whose plan is no longer loaded.
        var chosen = CompareChoices.Where(c => c.IsChecked)
            .Select(c => _plans.FirstOrDefault(p => p.Uid == c.Uid))
            .OfType<StoredRetirementPlan>()
            .ToList();
        // With nothing ticked only the note shows and the table stays empty.
        if (chosen.Count == 0)
        {
            Note = Loc.T("retirement.compareNone");
            return;
        }
        // The note names the home currency.
        Note = Loc.T("retirement.compareNote", _home);
        var table = RetirementPlans.Compare(chosen.Select(p => (p.Plan, p.Lines)));

        foreach (var year in table.Years)
        {
            YearHeads.Add($"{year}");
        }
        // The extra head stands over the sum that closes each row.
        YearHeads.Add(Loc.T("retirement.compareSum"));

        foreach (var block in new[] { RetirementBlock.Income, RetirementBlock.Expenses, RetirementBlock.Savings })
        {
            // Savings are skipped when every plan's savings sum is zero; income and expenses
            // always appear.
            if (block == RetirementBlock.Savings && table.Plans.All(p => p.TotalSums[block] == 0))
            {
                continue;
            }
            Section(Loc.T("retirement.total", BlockLabel(block)), table.Plans.Select(p => (p.Plan, p.Totals[block], (decimal?)p.TotalSums[block])));
            if (block is RetirementBlock.Expenses && table.Plans.Any(p => p.Interest is not null))
            {
                // A plan without interest gets zeros in the years where its expense total has a
                // value, stays null elsewhere, and uses its InterestSum as the sum.
                Section(Loc.T("retirement.compareInterest"), table.Plans.Select(p => (p.Plan, p.Interest ?? p.Totals[block].Select(v => v is null ? null : (decimal?)0).ToList(), (decimal?)p.InterestSum)));
            }
        }
        Section(Loc.T("retirement.surplus"), table.Plans.Select(p => (p.Plan, p.Surplus, (decimal?)p.SurplusTotal)));
        Section(Loc.T("retirement.change"), table.Plans.Select(p => (p.Plan, p.Change, (decimal?)p.ChangeTotal)));
        // End wealth lists only the plans that have it, with no sum.
        Section(Loc.T("retirement.wealthEnd"), table.Plans.Where(p => p.WealthEnd is not null).Select(p => (p.Plan, p.WealthEnd!, (decimal?)null)));

        // Plans over different years are warned about.
        var spans = table.Plans.Select(p => (p.Plan.FirstYear, p.Plan.Years)).Distinct().Count();
        // Plans count as different when their first year and length pairs differ, such as 2025 for
        // 20 years against 2026 for 20 years.
        if (spans > 1)
        {
            Warning = Loc.T("retirement.compareSpans");
        }

        // Unlike PlanLabel, no year span is appended.
        static string PlanName(RetirementPlanInfo plan) =>
            plan.Title.Length > 0 ? plan.Title : Loc.T("retirement.untitled");

        // Adds nothing, not even the heading, when no plan contributes a row.
        void Section(string heading, IEnumerable<(RetirementPlanInfo Plan, IReadOnlyList<decimal?> Years, decimal? Sum)> rows)
        {
            var listed = rows.ToList();
            if (listed.Count == 0)
            {
                return;
            }
            Rows.Add(new(RetirementRowKind.Heading, heading, Cells([])));
            foreach (var (plan, years, sum) in listed)
            {
                // Cells are the plan's years followed by its sum.
                Rows.Add(new(RetirementRowKind.Row, PlanName(plan), Cells([.. years, sum])));
            }
        }
    }

    /// <summary>
    /// Any block not named below gets the capital label.
    /// </summary>
    public static string BlockLabel(RetirementBlock block) => block switch
    {
        RetirementBlock.Income => Loc.T("retirement.block.income"),
        RetirementBlock.Expenses => Loc.T("retirement.block.expenses"),
        RetirementBlock.Savings => Loc.T("retirement.block.savings"),
        RetirementBlock.Transfers => Loc.T("retirement.block.transfers"),
        _ => Loc.T("retirement.block.capital"),
    };

    /// <summary>
    /// Budgets for 2022, 2024 and 2026 with a plan starting in 2025 give the 2024 budget; budgets
    /// without a readable year are skipped.
    /// </summary>
    private StoredBudget? BudgetSource(RetirementPlanInfo plan) =>
        _budgets
            .Where(b => Budget.BudgetYearOf(b.Budget) is { } year && year <= plan.FirstYear)
            .OrderBy(b => Budget.BudgetYearOf(b.Budget))
            .LastOrDefault();

    /// <summary>
    /// The calendar year before the year of Writes.Today.
    /// </summary>
    private static int ActualsYear => Writes.Today.Year - 1;

    /// <summary>
    /// The same group list Fill uses, handed to the sheets so a line can pick a group.
    /// </summary>
    private IReadOnlyList<string> Groups(RetirementPlanInfo plan) => RetirementPlans.ExpenseGroups(_ledger.Accounts, plan.GroupDepth);

    [RelayCommand]
    private void Compare()
    {
        // Turning comparison on needs more than one plan, while turning it off always works; Fill
        // then draws the chosen view.
        IsComparing = !IsComparing && _plans.Count > 1;
        Fill();
    }

    [RelayCommand]
    private void NewPlan()
    {
        // Each editing command returns without effect when editing is not allowed.
        if (!CanEdit)
        {
            return;
        }
        // A null plan opens the sheet for a new plan; BalanceGroups is passed so the sheet can
        // read year-end balances.
        PlanSheet.Open(null, _ledger.Accounts, BalanceGroups, _home);
    }

    [RelayCommand]
    private void EditPlan()
    {
        if (!CanEdit || Current is not { } plan)
        {
            return;
        }
        PlanSheet.Open(plan, _ledger.Accounts, BalanceGroups, _home);
    }

    [RelayCommand]
    private void AddLine()
    {
        if (!CanEdit || Current is not { } plan)
        {
            return;
        }
        // A null line opens the sheet for a new line in the current plan.
        LineSheet.Open(plan, null, Groups(plan.Plan));
    }

    /// <summary>
    /// Handed to rows as their open action; the rights and the plan are looked up again when it
    /// runs.
    /// </summary>
    private void OpenLine(RetirementLine line)
    {
        if (!CanEdit || Current is not { } plan)
        {
            return;
        }
        LineSheet.Open(plan, line, Groups(plan.Plan));
    }

    [RelayCommand]
    private void FromBudget()
    {
        // Does nothing when no budget qualifies, matching the hidden button.
        if (!CanEdit || Current is not { } plan || BudgetSource(plan.Plan) is not { } source)
        {
            return;
        }
        // Candidate lines come from the budget at the plan's group depth, and BudgetLabel is
        // passed as the sheet's label.
        Prefill.Open(plan, BudgetLabel, RetirementPlans.FromBudget(source.Budget, _ledger.Accounts, plan.Plan.GroupDepth), Groups(plan.Plan));
    }

    [RelayCommand]
    private void FromActuals()
    {
        if (!CanEdit || Current is not { } plan)
        {
            return;
        }
        // Candidates come from the bookings of ActualsYear, converted with the same converter.
        Prefill.Open(plan, ActualsLabel, RetirementPlans.FromActuals(_ledger.Accounts, _ledger.Postings, ActualsYear, plan.Plan.GroupDepth, _convert), Groups(plan.Plan));
    }

    [RelayCommand]
    private async Task CopyPlanAsync()
    {
        if (!CanEdit || Current is not { } current)
        {
            return;
        }
        await using (var db = AppServices.OpenDb())
        {
            // Without a writer for this database nothing is copied and no reload runs.
            if (AppServices.WriterFor(db) is not { } writer)
            {
                return;
            }

            // The copy keeps every plan setting but takes a copy title built from the old one; the
            // new plan's id is returned.
            var copy = await writer.AddAsync("retirementPlan", RetirementStore.PlanValues(current.Plan with { Title = Loc.T("retirement.copyTitle", current.Plan.Title) }));
            foreach (var line in current.Lines)
            {
                // Each line is re-added under the copy's id.
                await writer.AddAsync("retirementLine", RetirementStore.LineValues(copy, line));
            }
            // Selects the copy by id with an empty label; the reload below finds it by Uid and
            // replaces it with the labelled choice.
            SelectedPlan = new(copy, "");
        }
        await SavedAsync();
    }

    /// <summary>
    /// Balances as of the year's last day, with the year padded to four digits, so 2024 gives
    /// "2024-12-31".
    /// </summary>
    private IReadOnlyList<RetirementBalanceGroup> BalanceGroups(int year, int depth) =>
        RetirementPlans.BalanceGroups(_ledger.Accounts, _ledger.Postings, $"{year:D4}-12-31", depth, _convert);

    [RelayCommand]
    private async Task PrintAsync()
    {
        // Without a file picker or a chosen plan nothing is printed.
        var picker = AppServices.Picker;
        if (picker is null || Current is not { } plan)
        {
            return;
        }
        Message = "";
        try
        {
            // The sheet is built from the rows on screen, so the print matches the current view,
            // comparison included.
            var sheet = SheetOf(plan);
            // PDF rendering runs on a worker thread.
            var pdf = await Task.Run(() => LedgerSheetPdf.Retirement(sheet, SheetFrames.Info("") with { Title = sheet.Title }));
            // Characters not allowed in file names, and slashes and colons, become dashes: "Plan
            // 2025/2044" suggests "Plan 2025-2044.pdf".
            var suggested = new string(sheet.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c is '/' or ':' or '\\' ? '-' : c).ToArray()).Trim();
            // A cancelled dialog returns null and leaves Message empty.
            if (await picker.SaveFileAsync(Loc.T("ledgerSheet.saveTitle"), suggested + ".pdf", pdf, SaveKind.Pdf) is { } path)
            {
                Message = Loc.T("print.saved", path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file errors are reported here; any other exception propagates.
            Message = Loc.T("print.failed", ex.Message);
        }
    }

    /// <summary>
    /// Converts Rows and YearHeads as they stand, so it reflects the last Fill whatever plan is
    /// passed in.
    /// </summary>
    public RetirementSheet SheetOf(StoredRetirementPlan current)
    {
        var plan = current.Plan;
        // Headings become sections, parts, totals and results keep their kind, and every other
        // kind becomes a plain row; cell texts and negative flags are copied one by one and
        // StartsPage becomes a page break.
        var rows = Rows.Select(r => new RetirementSheetRow(r.Kind switch
        {
            RetirementRowKind.Heading => RetirementSheetRowKind.Section,
            RetirementRowKind.Part => RetirementSheetRowKind.Part,
            RetirementRowKind.Total => RetirementSheetRowKind.Total,
            RetirementRowKind.Result => RetirementSheetRowKind.Result,
            _ => RetirementSheetRowKind.Row,
        }, r.Label, new List<string>(r.Cells.Select(c => c.Text)), new List<bool>(r.Cells.Select(c => c.Negative))) { PageBefore = r.StartsPage })
        .ToList();

        var heading = Loc.T("retirement.sheetTitle", Heading);
        // In comparison the second header line lists the ticked plans; otherwise it lists both
        // persons, using the fallback words for unnamed ones.
        var persons = IsComparing
            ? string.Join(", ", CompareChoices.Where(c => c.IsChecked).Select(c => c.Label))
            : string.Join(", ", PersonName(plan, 1), PersonName(plan, 2));

        // Footer order is opening balance, reference note, warnings, then plan note; in comparison
        // only the warnings print.
        var footer = new List<string>();
        if (!IsComparing && plan.Opening is { } atStart)
        {
            footer.Add(Loc.T("retirement.sheetOpening", Formats.Money(atStart, plan.Currency ?? _home)));
        }
        // The note on the reference year, when one is shown.
        if (!IsComparing && _referenceNote.Length > 0)
        {
            footer.Add(_referenceNote);
        }
        if (Warning.Length > 0)
        {
            footer.Add(Warning);
        }
        if (!IsComparing && plan.Note.Length > 0)
        {
            footer.Add(plan.Note);
        }

        // The last two numbers are 1 when a reference column leads the cells and 1 in comparison,
        // where a sum column ends them, and 0 otherwise.
        return new(
            heading,
            [persons, Loc.T("ledgerSheet.currency", IsComparing ? _home : plan.Currency ?? _home)],
            new List<string>(YearHeads),
            rows,
            footer,
            new(Loc.T("retirement.sheetTruth"), null, SheetFrames.Credit(Loc.T("ledgerSheet.creditAnonymous", Formats.Date(AppServices.Today)))),
            IsComparing || !_hasReference ? 0 : 1,
            IsComparing ? 1 : 0);
    }

    /// <summary>
    /// Reloads the plans and the table before the host's callback runs.
    /// </summary>
    private async Task SavedAsync()
    {
        await LoadAsync();
        await _changed();
    }
}
