namespace TrailApp.Services;

/// <summary>
/// A financial document with no place to go: the device keeps no folder for them and the records do
/// not keep them outside.
/// </summary>
public sealed class FinanceFolderMissingException(string message) : InvalidOperationException(message);
