/*
 * The first four members share names and values with EntryKind, and Task is added at the end.
 */
namespace TrailApp.ViewModels;

public enum EditKind
{
    Meeting = 0,
    Span = 1,
    Note = 2,
    Idea = 3,
    Task = 4,
}
