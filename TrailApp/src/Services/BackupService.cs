using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Trail.Data;

namespace TrailApp.Services
{
    /// <summary>Keeps copies of the databases in a backup folder, and puts one back.</summary>
    public sealed class BackupService
    {
        /// <summary>One backup at a time — the timer and a restore must never meet on a half-made copy.</summary>
        private readonly SemaphoreSlim _running = new(1, 1);

        public static BackupService Instance { get; } = new();

        /// <summary>Where copies are kept.</summary>
        public static string Folder
        {
            get
            {
                var saved = AppSettings.Load().BackupFolder;
                return string.IsNullOrEmpty(saved) ? Path.Combine(AppServices.AppFolder, "Backups") : saved!;
            }
        }

        /// <summary>Each workspace's own backup folder — a space's history answers to its own
        /// database, never to another space.</summary>
        public static string BusinessFolder => Path.Combine(Folder, "business");
        public static string FamilyFolder => Path.Combine(Folder, "family");
        public static string NotfallFolder => Path.Combine(Folder, "notfall");
        public static string ProcessesFolder => Path.Combine(Folder, "processes");
        /// <summary>The locked space's copies, in their own folder.</summary>
        public static string SafeFolder => Path.Combine(Folder, "safe");
        public static string HealthFolder => Path.Combine(Folder, "health");

        /// <summary>
        /// Anything not matched by reference, the business space included, falls into the business
        /// folder.
        /// </summary>
        public static string FolderOf(Workspace space) =>
            ReferenceEquals(space, AppServices.Private) ? Folder
            : ReferenceEquals(space, AppServices.Family) ? FamilyFolder
            : ReferenceEquals(space, AppServices.Notfall) ? NotfallFolder
            : ReferenceEquals(space, AppServices.Processes) ? ProcessesFolder
            : BusinessFolder;

        /// <summary>The last copy's failure, or null.</summary>
        public Exception? LastError { get; private set; }

        /// <summary>Raised after a copy is taken.</summary>
        public event Action? Taken;

        private System.Threading.Timer? _timer;

        public void Start()
        {
            // First run ten seconds after start, then hourly; the callback discards the task, and
            // a second Start keeps the first timer.
            _timer ??= new System.Threading.Timer(_ => _ = TakeIfDueAsync(), null,
                TimeSpan.FromSeconds(10), TimeSpan.FromHours(1));
        }

        public Task TakeIfDueAsync() => RunAsync(force: false);
        public Task TakeNowAsync() => RunAsync(force: true);

        private async Task RunAsync(bool force)
        {
            // Every copy, restore, offered copy and start-over waits on the same gate, so none of
            // them overlaps another.
            await _running.WaitAsync();
            try
            {
                await Task.Run(() =>
                {
                    var folder = Folder;
                    var now = DateTime.Now;
                    // Every backup-capable space's copy.
                    if (File.Exists(AppServices.DatabaseFile))
                        if (force || Backups.Due(folder, now)) { Backups.Take(AppServices.DatabaseFile, folder, now); Backups.Prune(folder, 14, 12); }
                    // Spaces this device lacks are null and are dropped here, as is any space
                    // whose database file does not exist yet.
                    foreach (var space in new[] { AppServices.Business, AppServices.Family, AppServices.Notfall, AppServices.Processes }.OfType<Workspace>())
                        if (File.Exists(space.DatabaseFile))
                        {
                            // Inside that space's own pool — a restore must never
                            // replace another space's history with its own.
                            var sub = FolderOf(space);
                            // Each space is pruned in its own folder with the same limits as the
                            // main copy, so one space's copies never push out another's.
                            if (force || Backups.Due(sub, now)) { Backups.Take(space.DatabaseFile, sub, now); Backups.Prune(sub, 14, 12); }
                        }
                    // The locked space keeps its own copies, in their own folder.
                    if (SafeSpace.IsSetUp && (force || Backups.Due(SafeFolder, now)))
                    { Backups.Take(SafeSpace.DatabaseFile, SafeFolder, now); Backups.Prune(SafeFolder, 14, 12); }
                    // The health space backs up on its own terms and is handed the force flag, not
                    // a due check made here.
                    HealthSpace.Space.BackUp(now, force);
                });
                // Reached only when every space went through; a failure of the listed kinds leaves
                // the earlier copies in place and skips Taken.
                LastError = null;
                Taken?.Invoke();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException) { LastError = ex; }
            finally { _running.Release(); }
        }

        /// <summary>Puts a past copy back. The sync is paused for the swap and resumed after.</summary>
        public async Task<BackupFile> RestoreAsync(BackupFile copy)
        {
            await _running.WaitAsync();
            try
            {
                return await SyncService.Instance.WhilePausedAsync(() => Task.Run(() =>
                {
                    // Pooled connections would keep the database file open while it is swapped.
                    SqliteConnection.ClearAllPools();
                    return Backups.Restore(copy.Path, AppServices.DatabaseFile, Folder, DateTime.Now);
                }));
            }
            finally { _running.Release(); }
        }

        /// <summary>Puts a past copy back into this space — its own pool (never the
        /// personal history), and the sync is paused for the swap.</summary>
        public Task<BackupFile> RestoreBusinessAsync(BackupFile copy) =>
            RestoreSpaceAsync(AppServices.Business ?? throw new BackupException("This device has no business workspace."), copy);

        /// <inheritdoc cref="RestoreBusinessAsync(BackupFile)"/>
        public async Task<BackupFile> RestoreSpaceAsync(Workspace space, BackupFile copy)
        {
            await _running.WaitAsync();
            try
            {
                var folder = FolderOf(space);
                return await space.Sync.WhilePausedAsync(() => Task.Run(() =>
                {
                    // Pooled connections would keep the database file open while it is swapped.
                    SqliteConnection.ClearAllPools();
                    return Backups.Restore(copy.Path, space.DatabaseFile, folder, DateTime.Now);
                }));
            }
            finally { _running.Release(); }
        }

        /// <summary>
        /// Any kind not listed, Notfall included, maps to the Notfall folder.
        /// </summary>
        public static string FolderOf(SpaceKind kind) => kind switch
        {
            SpaceKind.Business => BusinessFolder,
            SpaceKind.Family => FamilyFolder,
            SpaceKind.Processes => ProcessesFolder,
            _ => NotfallFolder,
        };

        /// <summary>Takes an offered copy of a space into place, keeping it in that space's own
        /// backup folder, with the space's sync paused meanwhile.</summary>
        public async Task<BackupFile> TakeCopyAsync(Workspace space, Trail.Sync.OfferedCopy copy)
        {
            await _running.WaitAsync();
            try
            {
                var folder = FolderOf(space);
                return await space.Sync.WhilePausedAsync(() => Task.Run(() =>
                    Trail.Sync.HouseholdCopy.Take(copy, space.DatabaseFile, folder, DateTime.Now, space.Device.SpaceKeys)));
            }
            finally { _running.Release(); }
        }

        /// <summary>Starts over: one whole copy is taken first, then the database files are
        /// deleted. Waits for any copy already under way, never overlaps another, and pauses sync for the
        /// clear so a landing cannot arrive against records that are mid-replacement.
        /// The copy is what a mistake is taken back from.</summary>
        public async Task<BackupFile> StartOverAsync()
        {
            await _running.WaitAsync();
            try
            {
                return await SyncService.Instance.WhilePausedAsync(() => Task.Run(() =>
                {
                    // The copy is taken before anything is deleted; if taking it throws, nothing
                    // is removed.
                    var copy = Backups.Take(AppServices.DatabaseFile, Folder, DateTime.Now);
                    // Pooled connections are cleared before the files go, so none keeps a handle
                    // on them.
                    SqliteConnection.ClearAllPools();
                    AppServices.Device.Leave();
                    // The write-ahead log and shared-memory files go too, or a stale log could be
                    // applied to a fresh database.
                    foreach (var suffix in new[] { "", "-wal", "-shm" })
                    {
                        File.Delete(AppServices.DatabaseFile + suffix);
                    }
                    return copy;
                }));
            }
            finally { _running.Release(); }
        }
    }
}
