using Trail.Sync;

namespace TrailApp.Services;

public sealed partial class SyncService
{
    /// <summary>
    /// One turn: this device's changes out to the shared folder and the others' in. Null where the
    /// device has no engine to sync with (not in a household, or still waiting to be let in), or
    /// where the turn failed; the failure is then kept in <see cref="LastError"/>.
    /// </summary>
    public async Task<SyncReport?> SyncAsync(CancellationToken cancel = default)
    {
        SyncReport? report = null;
        // One turn at a time, and none while WhilePausedAsync holds the store.
        await _running.WaitAsync(cancel);
        try
        {
            await using var db = _workspace.OpenDb();
            if (_workspace.Device.Engine(db, _workspace.Clock) is not { } engine)
            {
                return null;
            }
            report = await engine.SyncAsync(cancel);
            LastReport = report;
            LastSync = DateTimeOffset.Now;
            LastError = null;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            LastError = e;
            Problems.Log(e);
            return null;
        }
        finally
        {
            _running.Release();
        }
        // Raised once the turn is over, so a handler may start another.
        Synced?.Invoke(report);
        return report;
    }
}
