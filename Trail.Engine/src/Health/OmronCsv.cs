/*
 * Declares the records an Omron CSV read yields, plus a FormatException subtype for its errors.
 */
using Trail.Engine.Text;

namespace Trail.Engine.Health;

public sealed record OmronReading(string Key, string Local, string First, Reading Reading);

public sealed record OmronExport(IReadOnlyList<OmronReading> Readings, int Averaged, int OtherRows);

public sealed class OmronExportException(string message) : FormatException(message);
