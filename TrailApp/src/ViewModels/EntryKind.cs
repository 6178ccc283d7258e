/*
 * Four entry kinds with the same values as the matching EditKind members.
 */
namespace TrailApp.ViewModels;

public enum EntryKind
{
    Meeting = 0,
    Span = 1,
    Note = 2,
    Idea = 3,
}
