namespace Trail.Engine.Seed;

/// <summary>A seed folder, or a record in it, that can't be read.</summary>
public sealed class SeedException(string message) : Exception(message);
