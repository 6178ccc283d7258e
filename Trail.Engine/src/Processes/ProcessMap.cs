/*
 * Immutable records that shape process data: a map splits processes into groups and ungrouped
 * ones, and a view pairs a process with its steps' input and output links.
 */
namespace Trail.Engine.Processes;

public sealed record ProcessMap(
    IReadOnlyList<MapGroup> Groups,
    IReadOnlyList<ProcessItem> Ungrouped);

public sealed record MapGroup(
    ProcessGroup Group,
    IReadOnlyList<ProcessItem> Processes);

public sealed record ProcessView(
    ProcessItem Process,
    IReadOnlyList<StepView> Steps);

public sealed record StepView(
    ProcessStep Step,
    IReadOnlyList<ProcessLink> Inputs,
    IReadOnlyList<ProcessLink> Outputs)
{
    /// <summary>
    /// Every side other than LinkSide.Input yields Outputs.
    /// </summary>
    public IReadOnlyList<ProcessLink> On(LinkSide side) => side == LinkSide.Input ? Inputs : Outputs;
}
