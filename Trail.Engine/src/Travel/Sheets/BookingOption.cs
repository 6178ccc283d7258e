/*
 * Describes one option whose cost and currency may each be null.
 */
namespace Trail.Engine.Travel.Sheets;

public sealed record BookingOption(string Name, decimal? Cost, string? Currency, CostUnit Unit);
