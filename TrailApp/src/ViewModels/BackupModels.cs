namespace TrailApp.ViewModels;

using Trail.Data;
using TrailApp.Services;

/// <summary>Eine Zeit, zu der ein Backup zurückgeholt werden kann (JZS-127439).</summary>
public sealed record BackupLine(BackupFile File, string When, string Size, SpaceKind? Space = null);

/// <summary>Ein weggelegter Raum, der wieder hergestellt werden kann (JZS-292254).</summary>
public sealed record RemovedLine(RemovedSpace Removed, string When);
