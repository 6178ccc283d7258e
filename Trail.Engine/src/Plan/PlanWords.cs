namespace Trail.Engine.Plan;

/// <summary>The bands a day's timed entries fall in, around lunch.</summary>
public enum DayBand
{
    Morning,
    Lunch,
    Afternoon,
}

/// <summary>The headings of the task list, in display order.</summary>
public enum TaskGroup
{
    Late,
    Today,
    Upcoming,
    Undated,
    Done,
}

/// <summary>Which tasks the list shows.</summary>
public enum TaskShow
{
    Open,
    Done,
    All,
}

/// <summary>Where a money item on the period comes from.</summary>
public enum SpendKind
{
    Purchase,
    Bill,
    Recurring,
}

/// <summary>A day's entries in day order (<see cref="DayBands.InDayOrder"/>), handed out read-only.</summary>
public sealed class TimelineEntries<T>(IList<T> entries) : System.Collections.ObjectModel.ReadOnlyCollection<T>(entries);
