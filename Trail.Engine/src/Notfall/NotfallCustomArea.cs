namespace Trail.Engine.Notfall;

/// <summary>
/// An area the volunteer made.
/// </summary>
/// <param name="Uid">What identifies it for good; the title may be changed.</param>
/// <param name="Title">The heading it shows under.</param>
/// <param name="Order">Where it sits among the other areas.</param>
public sealed record NotfallCustomArea(Guid Uid, string Title, double Order);
