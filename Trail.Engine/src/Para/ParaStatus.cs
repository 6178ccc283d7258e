namespace Trail.Engine.Para;

/// <summary>Where a goal or project stands in its lifecycle; Backlog is the zero value a note without status keeps.</summary>
public enum ParaStatus
{
    Backlog,
    Planned,
    Ongoing,
    Blocked,
    Done,
    Review,
    Closed,
    Removed,
    /// <summary>What a new record starts as: the backlog.</summary>
    NotStarted = Backlog,
}

/// <summary>Which of the two status dates a status owns.</summary>
public enum StatusDateField
{
    Done,
    Closed,
}

/// <summary>What every PARA note carries.</summary>
public interface IParaNote
{
    string? Image { get; }
    double? Priority { get; }
    string? Archived { get; }
}

/// <summary>A note with a status and a deadline: goals and projects.</summary>
public interface IDatedParaNote : IParaNote
{
    ParaStatus Status { get; }
    string? Deadline { get; }
    string? Closed { get; }
}
