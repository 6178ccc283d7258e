/*
 * Priorities run from Highest at zero to Lowest at four, so an ascending sort puts Highest first.
 */
namespace TrailApp.ViewModels;

public enum TaskPriorityKind
{
    Highest = 0,
    High = 1,
    Medium = 2,
    Low = 3,
    Lowest = 4,
}
