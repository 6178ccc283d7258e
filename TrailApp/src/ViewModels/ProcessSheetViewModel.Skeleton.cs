/*
 * Holds the bindable state for sheets that work on a process. ProcessSheetViewModel has the
 * removal check, the button text and the confirmation flag. ProcessesViewModel gets the steps
 * sheet's open flag, its view model and the commands that remove the process and save its steps.
 * StepsSheetViewModel holds the edited process, its step rows, commands for each row, and input
 * and output counts.
 */
using System.Collections.ObjectModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Trail.Localization;
using Trail.Engine.Processes;
using Trail.Ui;

namespace TrailApp.ViewModels;

public partial class ProcessSheetViewModel : ObservableObject
{
    public bool HasMessage
        => !string.IsNullOrWhiteSpace(Message);

    /// <summary>
    /// The &amp;&amp; short-circuits, so Removal.CanRemove only ever sees a process that is not
    /// null, and with no process the result is false.
    /// </summary>
    public bool CanRemove => Process is not null && Removal.CanRemove(Process);

    private string? removeText;

    public string? RemoveText
    {
        get => removeText;
        private set => SetProperty(ref removeText, value);
    }

    [ObservableProperty]
    private bool isConfirmingRemove;
}

public partial class ProcessesViewModel
{
    private bool isStepsSheetOpen;

    public bool IsStepsSheetOpen
    {
        get => isStepsSheetOpen;
        private set => SetProperty(ref isStepsSheetOpen, value);
    }

    [ObservableProperty]
    private StepsSheetViewModel? stepsSheet;

    /// <summary>
    /// Each read wraps RemoveProcessAsync in a new command.
    /// </summary>
    public IAsyncRelayCommand RemoveProcessCommand => new AsyncRelayCommand(RemoveProcessAsync);

    public IAsyncRelayCommand SaveStepsCommand => new AsyncRelayCommand(SaveStepsAsync);
}

public partial class StepsSheetViewModel
{
    public ProcessItem? Process { get; private set; }

    public ObservableCollection<StepRow> Rows { get; } = new();

    /// <summary>
    /// These generic commands pass the StepRow bound as the command parameter to the handler.
    /// </summary>
    public IRelayCommand<StepRow> MoveStepUpCommand => new RelayCommand<StepRow>(MoveUp);
    public IRelayCommand<StepRow> MoveStepDownCommand => new RelayCommand<StepRow>(MoveDown);
    public IRelayCommand<StepRow> RemoveStepCommand => new RelayCommand<StepRow>(Remove);
    public IRelayCommand AddStepCommand => new RelayCommand(Add);
    /// <summary>
    /// The lambdas fix the step at minus one or plus one. The output commands pass the same steps
    /// to NotifyOutputs.
    /// </summary>
    public IRelayCommand FewerInputsCommand => new RelayCommand(() => ChangeInputs(-1));
    public IRelayCommand MoreInputsCommand => new RelayCommand(() => ChangeInputs(1));
    public IRelayCommand FewerOutputsCommand => new RelayCommand(() => NotifyOutputs(-1));
    public IRelayCommand MoreOutputsCommand => new RelayCommand(() => NotifyOutputs(1));

    [ObservableProperty]
    private string? removeText;

    [ObservableProperty]
    private bool isConfirmingRemove;

    [ObservableProperty]
    private string? message;

    /// <summary>
    /// Null, empty and whitespace-only messages all count as no message.
    /// </summary>
    public bool HasMessage
        => !string.IsNullOrWhiteSpace(Message);

    private int _inputs;
    private int _outputs;

    public int Inputs
    {
        get => _inputs;
        // The setter is public, and SetProperty skips notification when the count is unchanged.
        set => SetProperty(ref _inputs, value);
    }

    public int Outputs
    {
        get => _outputs;
        set => SetProperty(ref _outputs, value);
    }
}
