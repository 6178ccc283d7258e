using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Processes;
using TrailApp.Services;

namespace TrailApp.ViewModels;

/// <summary>Backs the "edit steps" sheet: the table of steps plus the group's limits.</summary>
public sealed partial class StepsSheetViewModel : ObservableObject
{
    public ProcessItem Process { get; }
    public ObservableCollection<StepRow> Rows { get; } = [];
    /// <summary>The highest input or output limit.</summary>
    public int MaxLimit => ProcessRules.MaxLimit;

    [ObservableProperty] public partial int Inputs { get; set; }
    [ObservableProperty] public partial int Outputs { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMessage))] public partial string Message { get; set; } = "";
    public bool HasMessage => Message.Length > 0;
    /// <summary>
    /// Both flags are marked NotAnEdit, so showing or dismissing the remove confirmation is not
    /// treated as editing the steps.
    /// </summary>
    [ObservableProperty, NotAnEdit] public partial bool IsConfirmingRemove { get; set; }
    [ObservableProperty, NotAnEdit] public partial string RemoveText { get; set; } = "";

    private readonly List<StepRow> _removed = [];

    public StepsSheetViewModel(ProcessItem process, IEnumerable<(ProcessStep Step, int Links)> steps)
    {
        Process = process;
        // Rows keep the order given here, and that order is what Drafts later reports.
        foreach (var (s, links) in steps) Rows.Add(new StepRow(s.Uid, s.Title, links));
        Inputs = process.MaxInputs;
        Outputs = process.MaxOutputs;
        // Numbers start at 1, so three rows read 1, 2, 3.
        Renumber();
    }

    /// <summary>The final list — what the group should have, in this order.</summary>
    public IReadOnlyList<StepDraft> Drafts => [.. Rows.Select(r => new StepDraft(r.Uid, r.Title))];

    /// <summary>The links of the saved steps this dialog removed, summed for the confirmation.</summary>
    public int RemovedLinks => _removed.Sum(r => r.Links);

    /// <summary>
    /// Inputs and outputs stay between 1 and 20; at either end the buttons leave the value
    /// unchanged.
    /// </summary>
    [RelayCommand] private void FewerInputs() => Inputs = Math.Max(1, Inputs - 1);
    [RelayCommand] private void MoreInputs() => Inputs = Math.Min(ProcessRules.MaxLimit, Inputs + 1);
    [RelayCommand] private void FewerOutputs() => Outputs = Math.Max(1, Outputs - 1);
    [RelayCommand] private void MoreOutputs() => Outputs = Math.Min(ProcessRules.MaxLimit, Outputs + 1);

    [RelayCommand]
    private void AddStep()
    {
        Rows.Add(new StepRow(null, Localization.Loc.T("processes.steps.newStep"), 0));
        Renumber();
    }

    [RelayCommand]
    private void RemoveStep(StepRow row)
    {
        // With one row left the removal is refused and the message explains why; the row stays in
        // place.
        if (Rows.Count <= 1)
        {
            // The group must keep at least one step.
            Message = Localization.Loc.T("processes.edit.needsStep");
            return;
        }
        Rows.Remove(row);
        // Only saved steps have a Uid, so a step added and removed in this dialog adds nothing to
        // RemovedLinks.
        if (row.Uid is not null) _removed.Add(row);
        IsConfirmingRemove = false;
        Renumber();
    }

    [RelayCommand] private void MoveStepUp(StepRow row) => Move(row, -1);
    [RelayCommand] private void MoveStepDown(StepRow row) => Move(row, +1);

    private void Move(StepRow row, int by)
    {
        var i = Rows.IndexOf(row);
        // The clamp keeps the target inside the table, so moving the first row up or the last row
        // down lands on its own index and returns with no change.
        var t = Math.Clamp(i + by, 0, Rows.Count - 1);
        // IndexOf gives -1 for a row no longer in the table; such a row is ignored.
        if (i < 0 || t == i) return;
        Rows.Move(i, t);
        Renumber();
    }

    /// <summary>Keep the Number column in step with the order of the table.</summary>
    private void Renumber()
    {
        for (var i = 0; i < Rows.Count; i++) Rows[i].Number = i + 1;
    }
}
