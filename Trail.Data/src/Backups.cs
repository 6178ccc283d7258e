using System.Globalization;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Trail.Data;

// One backup a day. The newest of each of the last fourteen days and of the
// last twelve months is kept. Restoring replaces the database and takes a
// backup of the replaced one first, so a restore can be undone like any
// other change.
public static class Backups
{
    private const string Prefix = "nodatrail-";
    // What the tool wrote before it was called this, kept so that those
    // backups are still listed, rotated and restored.
    private const string OldPrefix = "trail-";
    /// <summary>
    /// Parsed exactly under the invariant culture, so a name is dated the same way whatever the
    /// machine's locale.
    /// </summary>
    private const string Stamp = "yyyy-MM-dd-HHmmss";

    // Newest first. Only finished copies: `*.db.partial` is left behind when
    // taking one is interrupted and must not be offered for restore, which is
    // what `*.db` gives. A missing folder lists as empty.
    public static IReadOnlyList<BackupFile> List(string folder)
    {
        if (!Directory.Exists(folder)) return [];

        List<BackupFile> names = [.. Directory.EnumerateFiles(folder, "*.db")
            .Select(path => (path, taken: TakenAt(path)))
            .Where(f => f.taken.HasValue)
            .Select(f => new BackupFile(f.path, f.taken!.Value, new FileInfo(f.path).Length))
        ];
        // Grouping in Prune relies on this order: the first of each group is its newest copy.
        return [.. names.OrderByDescending(f => f.Taken)];
    }

    private static DateTime? TakenAt(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);

        string? prefix = name.StartsWith(Prefix, StringComparison.Ordinal) ? Prefix
            : name.StartsWith(OldPrefix, StringComparison.Ordinal) ? OldPrefix
                : null;
        // The length check refuses names with anything after the stamp, such as
        // "nodatrail-2024-01-02-030405-copy"; those are not listed, rotated or deleted.
        if (prefix is null || name.Length != prefix.Length + Stamp.Length
            || !DateTime.TryParseExact(name[prefix.Length..], Stamp, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateTime taken)) return null;

        return taken;
    }

    // The day's own rather than 24 hours since the last: a restart in the
    // evening and one each morning should give one per day, and elapsed time
    // gives whatever the clock happens to be at.
    public static bool Due(string folder, DateTime now)
        => !List(folder).Any(b => b.Taken.Date == now.Date);

    // Two takes in one second cannot happen at people's speed, but a restore
    // takes one moments after the last, so a name already in use moves on by
    // a second.
    public static BackupFile Take(string database, string folder, DateTime now)
    {
        Directory.CreateDirectory(folder);

        string path = Path.Combine(folder, Prefix + now.ToString(Stamp, CultureInfo.InvariantCulture) + ".db");
        // Stepping on by a second keeps the name unique and keeps Taken equal to the time in the
        // name.
        while (File.Exists(path))
        {
            now = now.AddSeconds(1);
            path = Path.Combine(folder, Prefix + now.ToString(Stamp, CultureInfo.InvariantCulture) + ".db");
        }

        string partial = path + ".partial";
        // A partial left by an interrupted take under the same name would make VACUUM INTO fail,
        // since it refuses an existing target.
        File.Delete(partial);
        // Read-only and unpooled, so taking a copy neither writes to the database nor leaves a
        // connection holding it open.
        using (SqliteConnection connection = new($"Data Source={database};Mode=ReadOnly;Pooling=False"))
        {
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "VACUUM INTO $target";
            command.Parameters.AddWithValue("$target", partial);
            command.ExecuteNonQuery();
        }

        // Only a finished copy gets the `.db` name, so List never sees one half written.
        File.Move(partial, path, overwrite: true);

        return new BackupFile(path, now, new FileInfo(path).Length);
    }

    /// <summary>
    /// Deletes every listed copy outside the two windows and returns their paths; a missing folder
    /// returns empty.
    /// </summary>
    public static IReadOnlyList<string> Prune(string folder, int days = 14, int months = 12)
    {
        IReadOnlyList<BackupFile> backups = List(folder);

        HashSet<string> keep = new(StringComparer.Ordinal);

        // The newest of each of the last `days` days that has one: a calendar
        // day rather than 24 hours, so a machine turned on at 09:00 and off
        // at 10:00 of the same day counts as one day and not as two.
        foreach (IGrouping<DateTime, BackupFile> day in backups.GroupBy(b => b.Taken.Date).Take(days))
        {
            // Groups come in newest-first order, so Take(days) selects the latest days that have a
            // copy, not calendar days counted back from today.
            keep.Add(day.First().Path);
        }

        // And of the last `months` months, so a year of daily use keeps at
        // most about twenty-six copies.
        foreach (IGrouping<(int Year, int Month), BackupFile> month in
            backups.GroupBy(b => (b.Taken.Year, b.Taken.Month)).Take(months))
        {
            keep.Add(month.First().Path);
        }

        // A copy kept by both the day and the month rule is in the set once, so it is never
        // deleted twice.
        List<string> removed = [.. backups.Where(b => !keep.Contains(b.Path)).Select(b => b.Path)];
        foreach (string path in removed) File.Delete(path);

        return removed;
    }

    /// <summary>
    /// Throws BackupException when the file is damaged or its migrations do not match this model;
    /// returns normally otherwise.
    /// </summary>
    public static void Check(string backup)
    {
        using (SqliteConnection connection = new($"Data Source={backup};Mode=ReadOnly;Pooling=False"))
        {
            connection.Open();

            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check";
            if (command.ExecuteScalar() as string != "ok")
                throw new BackupException(Path.GetFileName(backup) + " is damaged.");
        }

        using TrailDb db = TrailDb.Create(backup);
        HashSet<string> known = [.. db.Database.GetMigrations()];

        try
        {
            // A backup written by an older version checks clean, while one
            // with migrations this model does not know is refused.
            List<string> unknown = [.. LegacyMigrations.Applied(db, backup).Where(m => !known.Contains(m))];
            if (unknown.Count > 0)
                throw new BackupException(Path.GetFileName(backup) + " was written by a newer version of the app.");
        }
        catch (OutdatedDatabaseException)
        {
            throw new BackupException(Path.GetFileName(backup) + " was written by a version of the app too old for this one.");
        }

        // So that no pooled connection keeps the file open after this.
        SqliteConnection.ClearAllPools();
    }

    public static BackupFile Restore(string backup, string database, string folder, DateTime now)
    {
        Check(backup);

        // Released before anything is moved: otherwise a pooled connection
        // keeps the database open.
        SqliteConnection.ClearAllPools();

        // Copied beside the database first, so the final step is a single move on the same volume.
        File.Copy(backup, database + ".restoring", overwrite: true);

        // Before the move, so that a failure here leaves the database untouched.
        BackupFile taken = Take(database, folder, now);

        // The old write-ahead log and shared memory files belong to the replaced database and
        // would be applied to the restored one.
        foreach (string sidecar in new[] { "-wal", "-shm" })
        {
            File.Delete(database + sidecar);
        }

        File.Move(database + ".restoring", database, overwrite: true);

        return taken;
    }
}
