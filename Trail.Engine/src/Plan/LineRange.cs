namespace Trail.Engine.Plan;

/// <summary>
/// A span of lines with the list convention: From inclusive, To exclusive, so
/// From equals To for a note.
/// </summary>
public record LineRange(int From, int To);
