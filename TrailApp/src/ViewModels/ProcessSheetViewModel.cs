using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Processes;

namespace TrailApp.ViewModels;

/// <summary>Backs the "process" sheet: title, group, hidden. A new process also chooses its steps and limits.</summary>
public sealed partial class ProcessSheetViewModel : ObservableObject
{
    // The default steps of a new process; empty when none are given.
    private readonly IReadOnlyList<string> _defaultSteps;

    /// <summary>
    /// This overload passes an empty default step list.
    /// </summary>
    public ProcessSheetViewModel(ProcessItem? process, IReadOnlyList<ProcessGroup> groups,
        Guid group, int steps, int links)
        : this(process, groups, group, steps, links, []) { }

    public ProcessSheetViewModel(ProcessItem? process, IReadOnlyList<ProcessGroup> groups,
        Guid group, int steps, int links, IReadOnlyList<string> defaultSteps)
    {
        _defaultSteps = defaultSteps;
        Process = process;
        Groups = groups;
        // The names follow the order of the groups, so GroupIndex picks the same entry in both
        // lists.
        GroupNames = new List<string>(groups.Select(g => g.Title));
        // FindIndex gives -1 when the group is not listed, and Math.Max turns that into the first
        // entry.
        GroupIndex = Math.Max(0, groups.ToList().FindIndex(g => g.Uid == group));
        FormTitle = process?.Title ?? "";
        Hidden = process?.Hidden ?? false;
        // The prompt is built once from the counts passed in and does not change while the sheet
        // is open.
        RemoveText = Localization.Loc.T("processes.edit.removeProcessAsk", steps, links);
    }

    /// <summary>Null when this sheet is for creating a process.</summary>
    public ProcessItem? Process { get; }
    public bool IsNew => Process is null;
    /// <summary>True when the sheet should offer to remove the process.</summary>
    public bool CanRemove => Process is not null;

    public IReadOnlyList<ProcessGroup> Groups { get; }
    public IReadOnlyList<string> GroupNames { get; }

    /// <summary>
    /// Changing the group raises a change for StartText, so the preview shows the new group's steps
    /// and limits.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(StartText))] public partial int GroupIndex { get; set; }

    /// <summary>What the chosen group's steps and limits will be when the process is created.</summary>
    public string StartText
    {
        get
        {
            // The bounds check covers an empty group list, where index 0 is out of range; the
            // start is then worked out with no group.
            var t = ProcessRules.StartOf(GroupIndex < Groups.Count && GroupIndex >= 0 ? Groups[GroupIndex] : null, _defaultSteps);
            return Localization.Loc.T("processes.template.starts", string.Join(", ", t.Steps), t.MaxInputs, t.MaxOutputs);
        }
    }
    [ObservableProperty] public partial string FormTitle { get; set; }
    [ObservableProperty] public partial bool Hidden { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasMessage))] public partial string Message { get; set; } = "";
    public bool HasMessage => Message.Length > 0;
    [ObservableProperty, NotAnEdit] public partial bool IsConfirmingRemove { get; set; }
    public string RemoveText { get; }

    /// <summary>The group the process should end up in; empty when there are no groups at all.</summary>
    public Guid Group => GroupIndex >= 0 && GroupIndex < Groups.Count ? Groups[GroupIndex].Uid : Guid.Empty;
}
