namespace Trail.Print.Sheets;

/// <summary>A single past or planned trip in the vessel's programme.</summary>
/// <param name="Title">The trip's name.</param>
/// <param name="When">The dates; when only a year is known, the year alone.</param>
public sealed record ProspectTrip(string Title, string When);
