/*
 * Deadline owner: Goal, which is the default, or Project.
 */
namespace TrailApp.ViewModels;

public enum DeadlineKind
{
    Goal = 0,
    Project = 1,
}
