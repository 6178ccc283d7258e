namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// One running total for display. Currency travels with the value.
/// </summary>
public sealed record BookingTotal(string Currency, decimal Amount);
