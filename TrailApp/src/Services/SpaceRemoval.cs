using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Trail.Data;
using Trail.Sync;

namespace TrailApp.Services;

/// <summary>
/// Stop using one space on this device - moving its folder aside so every
/// workspace service lets go of it - and take it back when the decision was a
/// mistake.
/// </summary>
public static class SpaceRemoval
{
    /// <summary>Spaces set aside.</summary>
    public static string RemovedFolder => Path.Combine(AppServices.AppFolder, "removed");

    /// <summary>
    /// Any kind not listed here, Notfall included, falls to the Notfall folder; SpaceOf and Word
    /// share that fallback, so all three must stay in step when a kind is added.
    /// </summary>
    public static string FolderOf(SpaceKind kind) => kind switch
    {
        SpaceKind.Business => AppServices.BusinessFolder,
        SpaceKind.Family => AppServices.FamilyFolder,
        SpaceKind.Processes => AppServices.ProcessesFolder,
        _ => AppServices.NotfallFolder,
    };

    public static Workspace? SpaceOf(SpaceKind kind) => kind switch
    {
        SpaceKind.Business => AppServices.Business,
        SpaceKind.Family => AppServices.Family,
        SpaceKind.Processes => AppServices.Processes,
        _ => AppServices.Notfall,
    };

    private static string Word(SpaceKind kind) => kind switch
    {
        SpaceKind.Business => "business",
        SpaceKind.Family => "family",
        SpaceKind.Processes => "processes",
        _ => "notfall",
    };

    /// <summary>
    /// Whether this device is the only one that can still manage the space: its
    /// own owner, with other devices in the household but none of them holding
    /// owner rights. Letting go then leaves the space without anyone able to
    /// run it.
    /// </summary>
    public static bool IsLastOwner(Workspace space)
    {
        var trusted = space.Device.Trust?.Trusted;
        if (trusted == null)
        {
            // Without a household trust list there is no one to hand over to, so the space is not
            // treated as stranded.
            return false;
        }
        string mine = space.Device.Profile.DeviceId;
        if (trusted.RoleOf(mine) != MemberRole.Owner)
        {
            return false;
        }
        // Each (member, device) pair is listed, so a member with two devices counts twice; only
        // devices other than this one are weighed.
        var others = trusted.Members.SelectMany(m => m.Devices.Select(d => (m, d))).Where(x => x.d.Id != mine).ToList();
        // A device counts as an owner only when the lower of its member role and device role is
        // Owner. With no other devices the result is false: nobody is left to strand.
        return others.Count > 0 && !others.Any(x => Household.Lower(x.m.Role, x.d.Role) == MemberRole.Owner);
    }

    /// <summary>
    /// Forget the space on this device: its sync stops, a last backup is taken,
    /// and the folder moves to <see cref="RemovedFolder"/>.
    /// </summary>
    public static async Task<RemovedSpace> RemoveAsync(SpaceKind kind, DateTime now)
    {
        Workspace? space = SpaceOf(kind) ?? throw new InvalidOperationException($"This device holds no {kind} space.");
        // Nothing may write while the folder moves.
        await space.Sync.StopAsync();
        string backups = BackupService.FolderOf(space);
        return await Task.Run(() =>
        {
            // A space whose database was never created is moved without a final backup.
            if (File.Exists(space.DatabaseFile))
            {
                Backups.Take(space.DatabaseFile, backups, now);
            }
            // Pooled connections would keep the database file open while the
            // folder moves.
            SqliteConnection.ClearAllPools();
            // The workspace is closed only after the backup, since the backup reads the live
            // database file.
            space.Close();
            Directory.CreateDirectory(RemovedFolder);
            // The second-resolution stamp is also what List parses back, so the format here and in
            // List must match; two removals of the same kind within one second would collide on
            // the target name.
            var target = Path.Combine(RemovedFolder, $"{Word(kind)}-{now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}");
            Directory.Move(space.Folder, target);
            return new RemovedSpace(target, kind, now);
        });
    }

    public static IReadOnlyList<RemovedSpace> List(SpaceKind kind)
    {
        if (!Directory.Exists(RemovedFolder))
        {
            return Array.Empty<RemovedSpace>();
        }
        var prefix = Word(kind) + "-";
        return Directory.EnumerateDirectories(RemovedFolder)
            .Select(folder => (folder, name: Path.GetFileName(folder)))
            .Where(f => f.name.StartsWith(prefix, StringComparison.Ordinal))
            .Select(f => DateTime.TryParseExact(f.name[prefix.Length..], "yyyyMMdd-HHmmss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var removed) ? new RemovedSpace(f.folder, kind, removed) : null)
            .OfType<RemovedSpace>()
            .OrderByDescending(r => r.Removed)
            .ToList();
    }

    /// <summary>
    /// Move a removed space back where this device keeps it. <c>false</c> when
    /// that place is taken again or the removed folder is gone; nothing is
    /// moved then.
    /// </summary>
    public static bool BringBack(RemovedSpace removed)
    {
        var folder = FolderOf(removed.Kind);
        // Both checks run before the move, so a taken place or a vanished folder leaves everything
        // where it was; the check and the move are not atomic.
        if (Directory.Exists(folder) || !Directory.Exists(removed.Folder))
        {
            return false;
        }
        Directory.Move(removed.Folder, folder);
        return true;
    }
}
