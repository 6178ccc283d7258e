namespace Trail.Engine.Notfall;

/// <summary>
/// An area of a notfall document as the page shows it: one of the fixed sections,
/// or one the volunteer made.
/// </summary>
/// <param name="Key">What identifies the area; unchanged when the area is renamed.</param>
/// <param name="Title">The heading it shows under.</param>
/// <param name="Order">Where it sits among the other areas.</param>
/// <param name="Fixed">Which fixed section this one is, or null for one the volunteer made.</param>
/// <param name="Uid">The area made by the volunteer that stands for this one, or null.</param>
public sealed record NotfallArea(string Key, string Title, double Order, NotfallSection? Fixed, Guid? Uid)
{
    /// <summary>Whether this is one of the fixed sections.</summary>
    public bool IsFixed => Fixed != null;
}
