namespace Trail.Engine.Travel.Sheets;

/// <summary>
/// A booking line with no time attached at all: "add X" with no date, window or
/// holiday day to it.
/// </summary>
public sealed record BookingOpenNoTime(BookingSection Section, string Subject)
    : BookingOpenItem(Section, Subject);
