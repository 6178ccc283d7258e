namespace TrailApp.Services;

/// <summary>
/// A space that was taken away from this device: where its folder went, what kind of
/// space it was, and when.
/// </summary>
public sealed record RemovedSpace(string Folder, SpaceKind Kind, DateTime Removed);
