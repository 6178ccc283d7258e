namespace Trail.Engine.Tickets;

/// <summary>
/// One comment on a record: when it was created, who wrote it, its text and the row it came from.
/// </summary>
public sealed record BookComment(string Record, string Created, string Author, string Text, int Row = 0);
