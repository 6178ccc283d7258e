using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Engine.Processes;
using TrailApp.Localization;

namespace TrailApp.ViewModels;

/// <summary>Editing a process group. A group with a template is a <i>process</i>: a fixed sequence of steps
/// that every member runs through in order, with its own input/output limits; a group without one opens as today.</summary>
public sealed partial class GroupSheetViewModel : ObservableObject
{
	private readonly GroupTemplate _defaults;

	public GroupSheetViewModel(ProcessGroup? group, IReadOnlyList<TemplateSource> sources, GroupTemplate defaults)
	{
		Group = group;
		Sources = sources;
		_defaults = defaults;
		FormTitle = group?.Title ?? "";
		// The default shape is shown as text even when the group has its own template, so the
		// sheet can say what switching it off falls back to.
		DefaultText = Loc.T("processes.template.none", string.Join(", ", defaults.Steps), defaults.MaxInputs, defaults.MaxOutputs);
		// Fill runs before HasTemplate is set; a group without a template still gets the default
		// rows, so turning the template on starts from them.
		Fill(group?.Template ?? defaults);
		HasTemplate = (group?.Template is not null);
	}

	public ProcessGroup? Group { get; }
	public bool IsNew => Group is null;
	public bool CanRemove => Group is not null;
	public ObservableCollection<StepRow> Rows { get; } = new();

	[ObservableProperty] private string formTitle;
	[ObservableProperty, NotifyPropertyChangedFor(nameof(HasMessage))] private string message = "";
	[ObservableProperty] private bool hasTemplate;
	public string DefaultText { get; }

	[ObservableProperty] private int inputs;
	[ObservableProperty] private int outputs;
	public IReadOnlyList<TemplateSource> Sources { get; }
	public bool HasSources => Sources.Count > 0;

	/// <summary>Picked in the view from the groups that already have one (stepping around in place, as elsewhere).</summary>
	[ObservableProperty][property: NotAnEdit] private int sourceIndex;

	/// <summary>The shape as it stands, to save with the group. Null when the group keeps no template.</summary>
	public GroupTemplate? Template =>
		HasTemplate ? new GroupTemplate(Rows.Select(r => r.Title).ToList(), Inputs, Outputs) : null;

	[RelayCommand]
	private void TakeFrom()
	{
		// The index comes from the view and may be -1 or stale when the source list is empty; out
		// of range does nothing.
		if (SourceIndex < 0 || SourceIndex >= Sources.Count) return;
		Fill(Sources[SourceIndex].Template);
		HasTemplate = true;
	}

	[RelayCommand]
	private void AddStep()
	{
		Rows.Add(new StepRow(null, Loc.T("processes.steps.newStep"), 0));
		Renumber();
	}

	[RelayCommand]
	private void RemoveStep(StepRow row)
	{
		// A process keeps at least one step; removing the last row is refused with a message
		// instead.
		if (Rows.Count <= 1) { Message = Loc.T("processes.edit.needsStep"); return; }
		Rows.Remove(row);
		Renumber();
	}

	[RelayCommand] private void MoveStepUp(StepRow row) => Move(row, -1);
	[RelayCommand] private void MoveStepDown(StepRow row) => Move(row, +1);

	/// <summary>
	/// Limits stay within 1 to 20; a template loaded with a value outside that range is kept until
	/// first stepped.
	/// </summary>
	[RelayCommand] private void FewerInputs() => Inputs = Math.Max(1, Inputs - 1);
	[RelayCommand] private void MoreInputs() => Inputs = Math.Min(ProcessRules.MaxLimit, Inputs + 1);
	[RelayCommand] private void FewerOutputs() => Outputs = Math.Max(1, Outputs - 1);
	[RelayCommand] private void MoreOutputs() => Outputs = Math.Min(ProcessRules.MaxLimit, Outputs + 1);

	private void Move(StepRow row, int by)
	{
		var from = Rows.IndexOf(row);
		// Clamping turns a move past either end into no move, caught by the equal check below; a
		// row not in the list gives -1 and is ignored.
		var to = Math.Clamp(from + by, 0, Rows.Count - 1);
		if (from < 0 || to == from) return;
		Rows.Move(from, to);
		Renumber();
	}

	private void Fill(GroupTemplate template)
	{
		Rows.Clear();
		// A template with no steps is filled from the default steps, so the sheet never opens with
		// zero rows.
		foreach (var step in template.Steps.Count > 0 ? template.Steps : _defaults.Steps)
			Rows.Add(new StepRow(null, step, 0));
		Inputs = template.MaxInputs;
		Outputs = template.MaxOutputs;
		Renumber();
	}

	private void Renumber()
	{
		// Numbers are 1-based positions and are redone after every add, remove or move, so they
		// always match the row order.
		for (var i = 0; i < Rows.Count; i++) Rows[i].Number = i + 1;
	}

	public bool HasMessage => Message.Length > 0;
}
