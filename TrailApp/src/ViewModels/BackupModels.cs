namespace TrailApp.ViewModels;

using Trail.Data;
using TrailApp.Services;

/// <summary>Eine Zeit, zu der ein Backup zurückgeholt werden kann.</summary>
public sealed record BackupLine(BackupFile File, string When, string Size, SpaceKind? Space = null);

/// <summary>Ein weggelegter Raum, der wieder hergestellt werden kann.</summary>
public sealed record RemovedLine(RemovedSpace Removed, string When);
