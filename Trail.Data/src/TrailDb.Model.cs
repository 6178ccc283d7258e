using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Trail.Data;

/// <summary>
/// The EF Core store: an indexed cache that is always a pure function of the .md files and the event
/// logs. Constant memory at any library size.
///
/// One operational rule, applied once here so callers never repeat it: the connection waits up to
/// thirty seconds when the cache is busy rather than failing -- because two writers can overlap,
/// and losing a race to a write that takes milliseconds would be hostile.
/// </summary>
public partial class TrailDb : DbContext
{
    /// <summary>One migration lock per process, not per connection: two contexts over the same file in
    /// one process would otherwise each try to migrate, and the loser would fault on the winner's
    /// half-applied DDL.</summary>
    static readonly object Migrating = new();

    public TrailDb(DbContextOptions<TrailDb> options) : base(options) { }

    public DbSet<NoteRow> Notes => Set<NoteRow>();
    public DbSet<RecordRow> Records => Set<RecordRow>();
    public DbSet<ImportRow> Imports => Set<ImportRow>();
    public DbSet<AccountRow> Accounts => Set<AccountRow>();
    public DbSet<JournalRow> Journals => Set<JournalRow>();
    public DbSet<PostingRow> Postings => Set<PostingRow>();
    public DbSet<FieldClockRow> FieldClocks => Set<FieldClockRow>();
    public DbSet<SeenRow> Seen => Set<SeenRow>();
    public DbSet<ConflictRow> Conflicts => Set<ConflictRow>();
    public DbSet<RefusedRow> Refused => Set<RefusedRow>();
    public DbSet<TombstoneRow> Tombstones => Set<TombstoneRow>();
    public DbSet<LineRow> Lines => Set<LineRow>();
    public DbSet<PeriodRow> Periods => Set<PeriodRow>();
    public DbSet<PeriodEntryRow> PeriodEntries => Set<PeriodEntryRow>();
    public DbSet<TaskRow> Tasks => Set<TaskRow>();
    public DbSet<ContactRow> Contacts => Set<ContactRow>();
    public DbSet<SettingRow> Settings => Set<SettingRow>();

    /// <summary>A context over <paramref name="file"/> with the shared operational rule — the one source
    /// of the wait-when-busy opener, so every opener answers busy the same way.</summary>
    public static TrailDb Create(string file) =>
        new(new DbContextOptionsBuilder<TrailDb>()
            .UseSqlite($"Data Source={file}")
            .AddInterceptors(WaitWhenBusy.Instance)
            .Options);

    /// <summary>The no-write look at a file's schema stand: missing, older, newer or current, compared
    /// against the migrations this build knows. Nothing is migrated.</summary>
    public static SchemaStand Stand(string file)
    {
        if (!File.Exists(file)) return SchemaStand.Missing;
        using var db = Create(file);
        // Ordinal comparison, because migration names are compared exactly as stored.
        var known = db.Database.GetMigrations().ToHashSet(StringComparer.Ordinal);
        List<string> applied;
        // A store too old to map its legacy names is reported as older rather than thrown, since
        // this look must never fail on a readable file.
        try { applied = LegacyMigrations.Applied(db, file).ToList(); }
        catch (OutdatedDatabaseException) { return SchemaStand.Older; }
        if (applied.Any(m => !known.Contains(m))) return SchemaStand.Newer;
        // A store whose applied names are all known but fewer than the known set has pending
        // migrations and counts as older; equal or more counts as current.
        return applied.Count >= known.Count ? SchemaStand.Same : SchemaStand.Older;
    }

    /// <summary>A context over a file, with the store migrated to its current schema. Migration runs
    /// at open, under the process-wide lock; steady state pays only the read of applied-vs-known
    /// migration names.
    /// <para>Open is fail-closed about schema versions: a database carrying migrations this build has
    /// never heard of is refused as <see cref="NewerDatabaseException"/> before anything is written,
    /// so an older build reports the store as newer rather than crashing on an unknown column.</para></summary>
    public static TrailDb Open(string file)
    {
        var db = Create(file);
        try
        {
            var known = db.Database.GetMigrations().ToHashSet(StringComparer.Ordinal);
            var applied = db.Database.GetAppliedMigrations().ToList();
            // Unknown names are compared after legacy names are mapped, so a store carrying only
            // old spellings of known migrations is not mistaken for a newer one.
            var unknown = LegacyMigrations.Applied(applied, file).Where(m => !known.Contains(m)).ToList();
            if (unknown.Count > 0) throw new NewerDatabaseException(file, unknown);
            // Legacy migration names are renamed in place so the migration history matches this build.
            if (applied.Any(LegacyMigrations.IsOld)) lock (Migrating) LegacyMigrations.Rename(db);
            // Steady state returns here without taking the lock, so only a store that actually
            // needs migrating serialises openers.
            if (db.Database.GetPendingMigrations().ToList().Count == 0) return db;
            lock (Migrating)
            {
                // Checked again under the lock: another context in this process may have migrated
                // while this one waited, and Migrate would then find nothing to do anyway, but the
                // early return skips the lock-row probe and the extra work.
                if (db.Database.GetPendingMigrations().ToList().Count == 0) return db;
                // A lock row left by an interrupted migration is cleared before migrating.
                if (db.Database.SqlQueryRaw<int>(
                        "SELECT COUNT(*) AS Value FROM sqlite_master WHERE type = 'table' AND name = '__EFMigrationsLock'")
                    .AsEnumerable().First() > 0)
                    db.Database.ExecuteSqlRaw("DELETE FROM __EFMigrationsLock");
                db.Database.Migrate();
            }
            return db;
        }
        catch { db.Dispose(); throw; }
    }

    protected override void OnModelCreating(ModelBuilder model)
    {
        model.Entity<NoteRow>().HasKey(note => note.Path);
        model.Entity<RecordRow>().HasIndex(record => new { record.Source, record.Family });
        model.Entity<RecordRow>().HasIndex(record => record.Path);
        model.Entity<RecordRow>().HasIndex(record => record.Uid);
        model.Entity<AccountRow>().HasKey(account => account.Number);
        // Account numbers are supplied by the data, never generated by the store.
        model.Entity<AccountRow>().Property(account => account.Number).ValueGeneratedNever();
        model.Entity<JournalRow>().HasKey(journal => journal.Path);
        model.Entity<JournalRow>().HasMany(journal => journal.Postings).WithOne()
            .HasForeignKey(posting => posting.JournalPath);
        model.Entity<PostingRow>().HasIndex(posting => posting.Date);
        // Uid is unique, so a posting can be materialised only once across all journals.
        model.Entity<PostingRow>().HasIndex(posting => posting.Uid).IsUnique();
        // Clocks keyed per entity + key + field, seen per device, the conflict log (unique per lost
        // version, so re-materialising never duplicates), and the tombstones.
        model.Entity<FieldClockRow>().HasKey(row => new { row.Entity, row.Key, row.Field });
        model.Entity<SeenRow>().HasKey(row => row.Device);
        model.Entity<TombstoneRow>().HasKey(row => new { row.Entity, row.Key });
        // One conflict row per lost version of a field; re-adding the same loss violates the index
        // instead of duplicating.
        model.Entity<ConflictRow>().HasIndex(row => new { row.Entity, row.Key, row.Field, row.LostHlc }).IsUnique();
        // Lines and periods: the same cache shape as records and journals.
        model.Entity<LineRow>().HasIndex(line => new { line.Source, line.Family });
        model.Entity<LineRow>().HasIndex(line => line.Path);
        model.Entity<PeriodRow>().HasKey(period => period.Path);
        model.Entity<PeriodRow>().HasIndex(period => new { period.Level, period.FirstDay });
        model.Entity<PeriodRow>().HasMany(period => period.Entries).WithOne()
            .HasForeignKey(entry => entry.PeriodPath);
        // Entry uids are unique across all periods, not only within one.
        model.Entity<PeriodEntryRow>().HasIndex(entry => entry.Uid).IsUnique();
        model.Entity<PeriodEntryRow>().HasIndex(entry => entry.Day);
        // Tasks: keyed by uid; day and due filters, and the path+line pair keeps removal cheap.
        model.Entity<TaskRow>().HasKey(task => task.Uid);
        model.Entity<TaskRow>().HasIndex(task => new { task.NotePath, task.Line });
        model.Entity<TaskRow>().HasIndex(task => task.Due);
        model.Entity<TaskRow>().HasIndex(task => task.Scheduled);
        model.Entity<TaskRow>().HasIndex(task => task.Day);
        // Contacts: one per note, keyed by path.
        model.Entity<ContactRow>().HasKey(contact => contact.Path);
        model.Entity<ContactRow>().HasIndex(contact => new { contact.Kind, contact.Title });
        model.Entity<ContactRow>().HasIndex(contact => contact.Uid);
        // Settings: keyed by uid, looked up by name.
        model.Entity<SettingRow>().HasKey(setting => setting.Uid);
        // The name index is not unique; several settings may share a name.
        model.Entity<SettingRow>().HasIndex(setting => setting.Name);
    }

    /// <summary>Interceptor that gives a busy cache a bounded wait of thirty seconds rather than an
    /// immediate SQLITE_BUSY, so a connection opened during another writer's short lock hold does not
    /// fail spuriously.</summary>
    private sealed class WaitWhenBusy : DbConnectionInterceptor
    {
        public static readonly WaitWhenBusy Instance = new();

        /// <summary>
        /// The timeout is in milliseconds: 30000 is the thirty-second wait. It is set per
        /// connection, so it is issued on every open.
        /// </summary>
        const string Pragma = "PRAGMA busy_timeout = 30000;";

        public override void ConnectionOpened(DbConnection connection, ConnectionEndEventData eventData)
        {
            using var command = connection.CreateCommand();
            command.CommandText = Pragma;
            command.ExecuteNonQuery();
        }

        public override async Task ConnectionOpenedAsync(
            DbConnection connection, ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
        {
            await using var command = connection.CreateCommand();
            command.CommandText = Pragma;
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }
}

/// <summary>
/// Helpers for a trip record's list lines in JSON: minting missing uids and positions, reading the
/// uid-carrying lines, sorting by position, and choosing a position between neighbours.
/// </summary>
public static class TripLines
{
    public static IReadOnlyList<string> Lists { get; } = ["stops", "nights", "transport"];

    /// <summary>Gives every line in each list a uid and a position where it lacks one; returns the
    /// JSON unchanged when it is not an object.</summary>
    public static string Name(string path, string json)
    {
        var root = System.Text.Json.Nodes.JsonNode.Parse(json)?.AsObject();
        if (root is null) return json;
        foreach (var list in Lists)
        {
            if (root[list] is not System.Text.Json.Nodes.JsonArray array) continue;
            for (var index = 0; index < array.Count; index++)
            {
                if (array[index] is not System.Text.Json.Nodes.JsonObject line) continue;
                // A uid is minted from path, list and index, so a line missing one gets the same
                // uid each time the same file is named; an existing uid or position is never
                // overwritten.
                line["uid"] ??= Mapping.TripLineUid(path, list, index).ToString();
                // The default position is the array index, so unnamed lines keep their file order:
                // the third line gets 2.
                line["position"] ??= (double)index;
            }
        }
        return root.ToJsonString();
    }

    /// <summary>Only the uid-carrying lines; lines without a readable uid are skipped.</summary>
    public static IEnumerable<(Guid Uid, double Position, System.Text.Json.Nodes.JsonObject Line)>
        Of(string json, string list)
    {
        var root = System.Text.Json.Nodes.JsonNode.Parse(json);
        if (root?[list] is not System.Text.Json.Nodes.JsonArray array) yield break;
        foreach (var node in array.OfType<System.Text.Json.Nodes.JsonObject>())
        {
            // A uid value that is not a string makes GetValue throw rather than skip; only string
            // values that fail to parse are skipped.
            if (Guid.TryParse(node["uid"]?.GetValue<string>(), out var uid))
                yield return (uid, node["position"]?.GetValue<double>() ?? 0, node);
        }
    }

    /// <summary>Reorder a record's list lines by position, stably, in place.</summary>
    public static void Sort(System.Text.Json.Nodes.JsonObject record)
    {
        foreach (var list in Lists)
        {
            if (record[list] is not System.Text.Json.Nodes.JsonArray array) continue;
            // Ties in position keep their original order through ThenBy on the index. Non-object
            // entries are dropped by OfType and do not come back after the clear.
            var lines = array.OfType<System.Text.Json.Nodes.JsonObject>().Select((line, index) => (line, index))
                .OrderBy(x => x.line["position"]?.GetValue<double>() ?? 0).ThenBy(x => x.index)
                .Select(x => x.line).ToList();
            // Clear detaches the nodes from the array, so they can be added again; adding them
            // while still attached would throw.
            array.Clear();
            foreach (var line in lines) array.Add(line);
        }
    }

    /// <summary>
    /// Position for a line inserted before slot index: before the first it is one less, past the
    /// end one more, otherwise the midpoint. With positions 0, 1, 2, index 0 gives -1, index 3
    /// gives 3, index 2 gives 1.5. An empty list gives 0.
    /// </summary>
    public static double PositionAt(IReadOnlyList<double> positions, int index) =>
        positions.Count == 0 ? 0
        : index <= 0 ? positions[0] - 1
        : index >= positions.Count ? positions[^1] + 1
        : (positions[index - 1] + positions[index]) / 2;
}
