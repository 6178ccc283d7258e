namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// One selectable alternative inside a booking — the sheet contract's
/// <c>choice</c>, the door a chooser surface reads.
/// </summary>
public sealed record BookingChoice(string? Name, string? Description);
