using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Trail.Engine.Processes;

namespace TrailApp.Services;

/// <summary>
/// Measures whether the links of a process can be reached. The shared place
/// folder is checked first, then each file in it, a few at a time, and never
/// the same path twice while an answer is still fresh.
/// </summary>
public sealed class LinkProbe
{
    /// <summary>The instance shared by the whole application.</summary>
    public static LinkProbe Shared { get; } = new();

    /// <summary>
    /// The most checks made at the same time for the files of one place folder.
    /// </summary>
    public const int PerPlace = 4;

    /// <summary>How long an answer is remembered before the path is asked about again.</summary>
    public static readonly TimeSpan Remember = TimeSpan.FromSeconds(60);

    /// <summary>
    /// How many measurements are kept. Each one tells what was looked at, what
    /// was found, and how many links were shown and greyed.
    /// </summary>
    public const int MeasurementsKept = 20;

    public const string Opened = "opened";

    private readonly Func<string, bool> _exists;
    private readonly Func<DateTimeOffset> _now;
    private readonly ConcurrentDictionary<Guid, PlaceCheck> _places = new();
    private readonly ConcurrentDictionary<string, (LinkReach Reach, DateTimeOffset At)> _paths =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _gates = new();
    private readonly LinkedList<Measurement> _measurements = new();
    private int _asked;

    /// <param name="exists">Whether a path is there; by default the file system is asked.</param>
    public LinkProbe(Func<string, bool>? exists = null, Func<DateTimeOffset>? now = null,
        TimeSpan? timeout = null)
    {
        Timeout = timeout ?? TimeSpan.FromSeconds(2);
        _exists = exists ?? Exists;
        _now = now ?? (() => DateTimeOffset.Now);
    }

    /// <summary>Longest one check may take before it is reported as no answer.</summary>
    public TimeSpan Timeout { get; }

    /// <summary>How many checks were actually made, not how many were remembered.</summary>
    public int Asked => _asked;

    /// <summary>The last measurements, youngest first.</summary>
    public IReadOnlyList<Measurement> Measurements
    {
        get
        {
            // Copied under the lock so readers never see the list while Measure changes it.
            lock (_measurements)
                return _measurements.ToArray();
        }
    }

    /// <summary>A measurement was added.</summary>
    public event Action? Measured;

    /// <summary>
    /// Records what was found and keeps the last <see cref="MeasurementsKept"/>
    /// measurements.
    /// </summary>
    public void Measure(string what, string result, int millis, int shown = 0, int greyed = 0)
    {
        lock (_measurements)
        {
            _measurements.AddFirst(new Measurement(what, result, millis, _now(), shown, greyed));
            // The newest measurement is added at the front, so the oldest ones are dropped from
            // the back once there are more than MeasurementsKept.
            while (_measurements.Count > MeasurementsKept)
                _measurements.RemoveLast();
        }
        // Raised outside the lock so that a handler reading Measurements cannot block on it.
        Measured?.Invoke();
    }

    /// <summary>What is already known about a place, if it is recent enough.</summary>
    public PlaceCheck? Known(Guid place)
        => _places.TryGetValue(place, out var check) && _now() - check.At < Remember ? check : null;

    /// <summary>
    /// Asks whether the place folder itself is reachable and remembers the
    /// answer. An answer that is still fresh for the same folder is given back
    /// without asking again.
    /// </summary>
    /// <param name="folder">Its Link resolved against the root. Empty: not set.</param>
    public async Task<PlaceCheck> CheckPlaceAsync(StoragePlace place, string folder,
        CancellationToken cancel = default)
    {
        // An empty folder is answered without asking and is not remembered.
        if (folder.Length == 0)
            return new PlaceCheck(place.Uid, "", PlaceState.Missing, 0, _now());

        var known = Known(place.Uid);
        // The answer is only reused for the same folder; once the place's Link resolves to another
        // path, it is asked again.
        if (known is not null && known.Folder == folder)
            return known;

        var watch = Stopwatch.StartNew();
        var here = await AskAsync(folder, cancel);
        var state = here is null ? PlaceState.Unknown
            : here.Value ? PlaceState.Reachable
            : PlaceState.Missing;
        // Elapsed time is clamped so the cast to int cannot overflow.
        var check = new PlaceCheck(place.Uid, folder, state,
            (int)Math.Min(watch.ElapsedMilliseconds, int.MaxValue), _now());
        _places[place.Uid] = check;
        Measure(place.Name, ProcessRules.Word(state), check.Millis);
        return check;
    }

    /// <summary>
    /// Checks the links and reports each one as soon as it is known. The place
    /// folders are asked first; only the files of a reachable place are asked
    /// about one by one. The links of a place that is not reachable are all
    /// reported with the place's answer.
    /// </summary>
    /// <param name="places">The places by their uid.</param>
    /// <param name="folderOf">How a place's Link becomes a path from here.</param>
    public async Task CheckLinksAsync(
        IReadOnlyList<ProcessLink> links,
        IReadOnlyDictionary<Guid, StoragePlace> places,
        Func<StoragePlace, string> folderOf,
        Action<LinkCheck> found,
        CancellationToken cancel = default)
    {
        var separator = Path.DirectorySeparatorChar;
        var work = new List<Task>();

        // App links are never reported. Links without a place, or whose place is not in the list,
        // only say whether they are web links.
        foreach (var byPlace in links.Where(l => !l.IsApp).GroupBy(l => l.Place))
        {
            if (!byPlace.Key.HasValue || !places.TryGetValue(byPlace.Key.Value, out var place))
            {
                foreach (var link in byPlace)
                    found(new LinkCheck(link.Uid, null, link.IsWeb ? LinkReach.Web : LinkReach.Unknown));
                continue;
            }

            var folder = folderOf(place);
            // Place folders are awaited one after another, while file checks from earlier places
            // go on in the background.
            var check = await CheckPlaceAsync(place, folder, cancel);

            // A folder that is not set, missing or silent decides for all its links, so none of
            // their files is asked about.
            if (check.NotSet || check.State != PlaceState.Reachable)
            {
                var reach = check.NotSet ? LinkReach.Unknown
                    : check.State == PlaceState.Unknown ? LinkReach.NoAnswer
                    : LinkReach.Missing;
                foreach (var link in byPlace)
                    found(new LinkCheck(link.Uid, ProcessRules.Join(folder, link.Path, separator), reach));
                continue;
            }

            // One gate per place uid is kept for the life of the probe, so separate calls for the
            // same place together stay within PerPlace checks.
            var gate = _gates.GetOrAdd(byPlace.Key!.Value, _ => new SemaphoreSlim(PerPlace));
            foreach (var link in byPlace)
            {
                if (link.IsWeb)
                {
                    found(new LinkCheck(link.Uid, null, LinkReach.Web));
                    continue;
                }
                var target = ProcessRules.Join(folder, link.Path, separator);
                // A null join counts as missing without asking the file system.
                if (target is null)
                {
                    found(new LinkCheck(link.Uid, null, LinkReach.Missing));
                    continue;
                }
                work.Add(CheckPathAsync(link.Uid, target, gate, found, cancel));
            }
        }

        await Task.WhenAll(work);
    }

    /// <summary>
    /// Asks about one path unless a fresh answer is remembered. The gate limits
    /// how many paths of one place are asked about at the same time.
    /// </summary>
    private async Task CheckPathAsync(Guid link, string path, SemaphoreSlim gate,
        Action<LinkCheck> found, CancellationToken cancel)
    {
        if (_paths.TryGetValue(path, out var known) && _now() - known.At < Remember)
        {
            found(new LinkCheck(link, path, known.Reach));
            return;
        }

        // The remembered answer is read before the gate, so a fresh hit never waits for a slot;
        // two links with the same path that arrive together may both be asked about.
        await gate.WaitAsync(cancel);
        LinkReach reach;
        try
        {
            var there = await AskAsync(path, cancel);
            reach = there is null ? LinkReach.NoAnswer : there.Value ? LinkReach.Ok : LinkReach.Missing;
        }
        finally
        {
            gate.Release();
        }

        // Only a real answer or a timeout is remembered; a cancelled wait throws before this line
        // and leaves the old entry alone.
        _paths[path] = (reach, _now());
        found(new LinkCheck(link, path, reach));
    }

    /// <summary>
    /// What is known about a place is dropped when its folder or one of its files
    /// changes: the place has to be looked at again, or the answers would say what it was.
    /// </summary>
    public void Forget(Guid place, string folder)
    {
        _places.TryRemove(place, out _);
        if (folder.Length == 0)
            return;
        // Matches by plain prefix, so a sibling folder whose name begins with this folder's name
        // is forgotten as well.
        foreach (var path in _paths.Keys.Where(p => p.StartsWith(folder, StringComparison.Ordinal)))
            _paths.TryRemove(path, out _);
    }

    /// <summary>After closing or reopening a process — everything else is asked again.</summary>
    public void ForgetAll()
    {
        _places.Clear();
        _paths.Clear();
    }

    /// <summary>
    /// Asks without blocking the caller. The check runs on the thread pool and
    /// is not waited for longer than <see cref="Timeout"/>: a path on a volume
    /// that does not answer gives no answer (null), and the check finishes by
    /// itself whenever the volume does. A path that cannot be read counts as
    /// not there.
    /// </summary>
    private async Task<bool?> AskAsync(string path, CancellationToken cancel)
    {
        // Counted before the check starts, so a check that times out still counts as asked.
        Interlocked.Increment(ref _asked);
        var ask = Task.Run(() =>
        {
            // Only read and access failures count as not there; any other exception from the check
            // reaches the caller through the awaited task.
            try { return _exists(path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            { return false; }
        }, CancellationToken.None);
        // The delay shares the caller's token, so cancelling ends the wait at once; the check
        // itself runs with no token and cannot be stopped, which is why a slow volume yields null
        // here rather than holding the caller.
        if (await Task.WhenAny(ask, Task.Delay(Timeout, cancel)) == ask)
            return await ask;
        // Reached when the delay won or was cancelled: a cancelled caller gets an exception, a
        // timeout gets null.
        cancel.ThrowIfCancellationRequested();
        // Observes a late failure of the abandoned check on the thread pool.
        _ = ask.ContinueWith(t => t.Exception, TaskScheduler.Default);
        return null;
    }

    /// <summary>
    /// A cloud placeholder counts as the item being there.
    /// </summary>
    private static bool Exists(string path)
        => File.Exists(path) || Directory.Exists(path) || File.Exists(Placeholder(path));

    /// <summary>
    /// The placeholder file that stands for an item that is only in the cloud:
    /// <c>.&lt;name&gt;.icloud</c> beside it. Empty when the path has no name.
    /// </summary>
    public static string Placeholder(string path)
    {
        // Trailing separators are trimmed first, so a folder path still has a name; for example
        // "/a/b/" gives "/a/.b.icloud".
        var trimmed = path.TrimEnd('/', '\\');
        var name = Path.GetFileName(trimmed);
        return name.Length == 0
            ? ""
            : Path.Combine(Path.GetDirectoryName(trimmed) ?? "", "." + name + ".icloud");
    }

    /// <summary>
    /// Whether a path is not there itself but its cloud placeholder is.
    /// </summary>
    public static bool InCloudOnly(string path)
        => !File.Exists(path) && !Directory.Exists(path) && Placeholder(path) is {} p && p.Length > 0 && File.Exists(p);

    /// <summary>
    /// Whether a path is there: true, false, or null when no answer came in time.
    /// </summary>
    public async Task<bool?> ThereAsync(string path, CancellationToken cancel = default)
        => await AskAsync(path, cancel);
}
