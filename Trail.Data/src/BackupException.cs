namespace Trail.Data;

/// <summary>
/// A backup copy that cannot be restored or taken over: damaged, written by another version of the app, or
/// not the copy it claims to be.
/// </summary>
public sealed class BackupException(string message) : Exception(message);
