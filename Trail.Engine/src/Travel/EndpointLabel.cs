namespace Trail.Engine.Travel;

/// a "from – to" clock span, either face possibly blank, with the number of days the row
/// runs into past its own day
public sealed record ClockSpan(string? From, string? To, int? NextDays);

/// <summary>
/// a date when one is known, otherwise a relative day number
/// </summary>
public sealed record EndpointLabel(string? Date, int? Day);
