using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>One transaction group offered as a row: take it, and with what amount.</summary>
public sealed partial class PrefillRow : ObservableObject
{
    public PrefillRow(string group, decimal now, decimal from)
    {
        Group = group;
        Label = RetirementViewModel.GroupLabel(group);
        From = from;
        // A zero plan amount reads as blank, the same as a group with no line.
        Now = now == 0 ? "" : now.ToString("N0", Localization.Loc.Culture);
        New = from.ToString("N0", Localization.Loc.Culture);
        // Ticked only when the plan's amount differs from the year's total; a group with no plan
        // line has now at 0, so it is ticked unless the total is also 0.
        take = now != from;
    }

    public string Group { get; }
    public string Label { get; }
    /// <summary>What the group totalled this year.</summary>
    public decimal From { get; }
    /// <summary>The amount the plan holds now; blank when no line exists.</summary>
    public string Now { get; }
    /// <summary>What would stand after, shown before the user agrees.</summary>
    public string New { get; }

    /// <summary>False where the plan already holds exactly this amount.</summary>
    [ObservableProperty] private bool take;
}

/// <summary>
/// Takes the year's totals by group and turns the ones the user ticks into plan
/// lines — new lines or amended ones — through the record writer.
/// </summary>
public partial class RetirementPrefillViewModel : EditSheet
{
    private readonly Func<Task> saved;

    /// <summary>The plan the sheet was opened for.</summary>
    private Trail.Data.StoredRetirementPlan _plan = new(
        Guid.Empty,
        new Trail.Engine.Ledger.RetirementPlanInfo(),
        Array.Empty<Trail.Engine.Ledger.RetirementLine>());

    public RetirementPrefillViewModel(Func<Task> saved)
    {
        this.saved = saved;
    }

    public ObservableCollection<PrefillRow> Rows { get; } = new();

    [ObservableProperty] private string heading = "";
    [ObservableProperty] private string message = "";

    /// <summary>
    /// Shows the sheet for this plan and its year: one row per group with a total,
    /// ticked where the plan's amount differs from it.
    /// </summary>
    public void Open(Trail.Data.StoredRetirementPlan plan, string heading,
        IReadOnlyDictionary<string, decimal> sums, IReadOnlyList<string> groups)
    {
        _plan = plan;
        Heading = heading;
        Rows.Clear();

        // What the plan already holds, by group, for reading alongside the new amounts.
        var lines = plan.Lines.Where(l => l.Kind == Trail.Engine.Ledger.RetirementLineKind.ExpenseGroup)
            .GroupBy(l => l.Group)
            .ToDictionary(g => g.Key, g => g.First());

        // Known groups first, in their order, then whatever only the year turned up.
        foreach (var group in groups
            .Concat(sums.Keys.Where(k => !groups.Contains(k))))
            if (sums.TryGetValue(group, out var from))
            {
                // The totals are a year's, so a Monthly line is multiplied by 12 before comparing, and
                // an amount of 100 compares as 1,200; any other rhythm is taken as it stands.
                var now = lines.TryGetValue(group, out var line)
                    // Scaled by rhythm so the two can be set side by side.
                    ? line.Amount * (line.Rhythm == Trail.Engine.Ledger.RetirementRhythm.Monthly ? 12 : 1)
                    : 0;
                Rows.Add(new PrefillRow(group, now, from));
            }

        // Rows are empty when no group has a total for the year, and the sheet then opens showing
        // only the nothing-to-take message.
        Message = Rows.Count == 0 ? Localization.Loc.T("retirement.prefillNothing") : "";
        IsOpen = true;
    }

    [RelayCommand]
    private void Cancel() => Unsaved.Leave();

    [RelayCommand]
    private async Task ApplyAsync()
    {
        var chosen = Rows.Where(r => r.Take).ToList();

        await using (var db = AppServices.OpenDb())
        {
            var writer = AppServices.WriterFor(db);
            // Without a writer the sheet stays open and the saved callback is not run.
            if (writer is null)
                return;

            // New lines go after the plan's highest order: with orders 1–4 present, two added
            // lines take 5 and 6. An empty plan starts them at 1.
            var order = _plan.Lines.Count == 0 ? 0 : _plan.Lines.Max(l => l.Order);
            foreach (var row in chosen)
            {
                // Matches the first transaction line of the group, the same one the comparison in
                // Open used, so the amended line is the one the row showed.
                var existing = _plan.Lines.FirstOrDefault(l =>
                    l.Kind == Trail.Engine.Ledger.RetirementLineKind.ExpenseGroup && l.Group == row.Group);

                if (existing is null)
                {
                    var added = new Trail.Engine.Ledger.RetirementLine
                    {
                        Kind = Trail.Engine.Ledger.RetirementLineKind.ExpenseGroup,
                        Group = row.Group,
                        Amount = row.From,
                        Order = ++order,
                    };
                    await writer.AddAsync("retirementLine",
                        Trail.Data.RetirementStore.LineValues(_plan.Uid, added));
                }
                else
                {
                    // The rhythm is set to Annual together with the amount, as the total is a year's,
                    // so a Monthly line is turned Annual rather than keeping its rhythm.
                    await writer.EditAsync("retirementLine", existing.Id,
                        new Dictionary<string, JsonElement>
                        {
                            ["amount"] = Writes.Json(row.From),
                            ["rhythm"] = Writes.Json(Trail.Engine.Ledger.RetirementRhythm.Annual),
                        });
                }
            }
        }

        // The sheet closes before the saved callback runs, and only after every chosen row has
        // been written.
        IsOpen = false;
        await saved();
    }
}
