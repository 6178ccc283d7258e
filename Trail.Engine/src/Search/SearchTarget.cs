namespace Trail.Engine.Search;

/// <summary>What a search item opens on a sync device.</summary>
public enum SearchTarget
{
    Note,     // a note, addressed by its "group/title" relative path
    Ladder,   // a ladder, addressed by its title
    Stream,   // a stream (hand), addressed by its title
    /// <summary>
    /// Plan keys are yyyy-MM-dd dates. Resolve builds a Plan item for any such date that no title
    /// matches.
    /// </summary>
    Plan,     // a dated plan, addressed by its yyyy-MM-dd key
    // What the app's search finds in its modules, each addressed by its own key.
    Today, Calendar, Project, Account, Money, Trip, Person, Food, Ticket,
}
