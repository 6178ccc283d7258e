namespace Trail.Engine.Health;

/// <summary>A reading from a mySugr CSV export — its key, the local time, the UTC offset when known, and the reading.</summary>
public sealed record MySugrReading(string Key, string Local, TimeSpan? Offset, Reading Reading);

/// <summary>The importable part of a mySugr CSV export — the readings, plus the count of the other rows.</summary>
public sealed record MySugrExport(IReadOnlyList<MySugrReading> Readings, int OtherRows);

/// <summary>The file isn't a parseable mySugr CSV.</summary>
public sealed class MySugrExportException(string message) : FormatException(message);
