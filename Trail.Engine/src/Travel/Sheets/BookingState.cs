namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// One vendor's booking result: whether it is booked and its reference.
/// </summary>
public sealed record BookingState(bool Booked, string? Reference);
