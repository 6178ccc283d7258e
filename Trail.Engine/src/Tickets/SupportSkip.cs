namespace Trail.Engine.Tickets;

/// <summary>A row the importer could not turn into tickets, and why not.</summary>
public sealed record SupportSkip(SupportSheet Sheet, int Row, SupportTrouble Trouble);
