namespace Trail.Data;

/// <summary>
/// A .trail file written by a newer build, naming the schema changes this build does not know.
/// </summary>
public sealed class NewerDatabaseException(string file, IReadOnlyList<string> unknown) : Exception(
    $"{file} was written by a newer version of the app ({string.Join(", ", unknown)}). Update the app to open it.");

/// <summary>
/// A .trail file last written by a build too old for this one to open: it has to be opened once with a newer build first.
/// </summary>
public sealed class OutdatedDatabaseException(string file, string last) : Exception(
    $"{file} was last written by an old version of the app (schema {last}). Open it once with a version from 19 November 2026 or later, then with this one.");
