using System;
using System.Threading;
using System.Threading.Tasks;
using Trail.Data;
using Trail.Sync;

namespace TrailApp.Services;

/// <summary>The background turn that keeps the other devices fed and takes theirs in.</summary>
public sealed partial class SyncService
{
    private readonly Workspace _workspace;
    private readonly SemaphoreSlim _running = new(1, 1);

    private Timer? _timer;

    public SyncService(Workspace workspace) => _workspace = workspace;

    /// <summary>The sync of the private space.</summary>
    public static SyncService Instance => AppServices.Private.Sync;

    /// <summary>What last changed hands, here or over there.</summary>
    public SyncReport? LastReport { get; private set; }

    /// <summary>When the last turn ran.</summary>
    public DateTimeOffset? LastSync { get; private set; }

    /// <summary>The reason the last turn gave up, until one runs through.</summary>
    public Exception? LastError { get; private set; }

    /// <summary>Raised after a turn has run.</summary>
    public event Action<SyncReport>? Synced;

    /// <summary>Runs a turn two seconds from now and every minute after that.</summary>
    public void Start()
    {
        if (_timer == null)
        {
            // The callback discards the task, so a failing turn never reaches the timer thread.
            _timer = new Timer(_ => _ = SyncAsync(), null, TimeSpan.FromSeconds(2), TimeSpan.FromMinutes(1));
        }
    }

    /// <summary>Takes the loop down and lets a turn already under way finish, before the folder is put aside.</summary>
    public async Task StopAsync()
    {
        // Exchange makes a second or concurrent stop see null and skip disposing again.
        if (Interlocked.Exchange(ref _timer, null) is { } timer)
        {
            await timer.DisposeAsync();
        }
        // Taking and releasing the semaphore at once waits for a running turn to finish without
        // blocking later ones; with the timer gone no new turn starts from it.
        await _running.WaitAsync();
        _running.Release();
    }

    /// <summary>Holds the turns back while <paramref name="work"/> runs.</summary>
    public async Task<T> WhilePausedAsync<T>(Func<Task<T>> work)
    {
        // The same one-slot semaphore that guards a turn is held for the whole of the work, so a
        // turn and the work never overlap.
        await _running.WaitAsync();
        try
        {
            return await work();
        }
        finally
        {
            _running.Release();
        }
    }
}
