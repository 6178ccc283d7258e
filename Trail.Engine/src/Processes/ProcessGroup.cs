namespace Trail.Engine.Processes;

/// <summary>One group a series of processes runs through: the chosen group's uid, the title it was chosen by, and its order.</summary>
public sealed record ProcessGroup(Guid Uid, string Title, double Order)
{
    /// <summary>The template of the plan it names.</summary>
    public GroupTemplate Template { get; init; }
}
