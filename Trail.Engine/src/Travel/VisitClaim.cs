/*
 * Records whether a place was visited and its optional last visit, with None as the shared
 * not-visited, no-date value.
 */
namespace Trail.Engine.Travel;

public record VisitClaim(bool Visited, string? LastVisit)
{
    public static VisitClaim None { get; } = new(false, null);
}
