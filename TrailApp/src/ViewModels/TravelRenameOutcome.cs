namespace TrailApp.ViewModels;

/// <summary>
/// Counts of what a travel rename changed, per kind of item.
/// </summary>
public sealed record TravelRenameOutcome(int Records, int Lines, int Entries, int Texts);
