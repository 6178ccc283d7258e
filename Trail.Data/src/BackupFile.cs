namespace Trail.Data;

/// <summary>One finished backup copy of a database: where it lies, when it was taken (the time its name
/// carries) and its size in bytes.</summary>
public sealed record BackupFile(string Path, DateTime Taken, long Bytes);
