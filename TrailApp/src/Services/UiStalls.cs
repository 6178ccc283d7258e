using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using Avalonia.Threading;

namespace TrailApp.Services;

/// <summary>
/// A stretch in which the interface thread did not answer, reported once it answers again.
/// </summary>
public sealed class UiStallException : Exception
{
    public UiStallException(string message) : base(message) { }
}

/// <summary>
/// A watch on the interface thread: whether it has answered, and if not, what was running.
/// </summary>
/// <remarks>
/// The check is a post at send priority rather than a send: a send from the watcher thread would
/// block the watcher on the very thread it is watching.
/// </remarks>
public static class UiStalls
{
    /// <summary>The longest the thread may take before the gap means something.</summary>
    public static readonly TimeSpan Longest = TimeSpan.FromSeconds(2);

    private static readonly ConcurrentDictionary<long, (string What, DateTimeOffset Since)> Running = new();
    private static long _next;
    private static long _answered = Stopwatch.GetTimestamp();
    private static int _asking;
    private static Thread? _watcher;

    /// <summary>
    /// Marks something the interface thread now has to wait on, and forgets it when it is done.
    /// Nested and concurrent runs each carry their own number, so two of one kind are forgotten
    /// separately.
    /// </summary>
    public static IDisposable Busy(params string[] what)
    {
        long id = Interlocked.Increment(ref _next);
        // Empty parts are dropped so joined names carry no doubled spaces.
        Running[id] = (string.Join(' ', what.Where(w => w.Length > 0)), DateTimeOffset.Now);
        return new Done(id);
    }

    private sealed class Done(long id) : IDisposable
    {
        public void Dispose() => Running.TryRemove(id, out _);
    }

    /// <summary>What is running on the thread now, oldest first.</summary>
    public static IReadOnlyList<string> Now()
    {
        return Running.Values.OrderBy(r => r.Since)
            .Select(r => $"{r.What} (since {r.Since.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture)})").ToList();
    }

    public static void Watch()
    {
        if (_watcher is not null) return;
        // A background thread, so the watch never keeps the process alive on exit.
        _watcher = new Thread(Run) { IsBackground = true, Name = "UI stall watch", Priority = ThreadPriority.AboveNormal };
        _watcher.Start();
    }

    private static void Run()
    {
        TimeSpan poll = TimeSpan.FromMilliseconds(250);
        DateTimeOffset? stalledSince = null;
        var meanwhile = new List<string>();
        while (true)
        {
            // At most one check is in flight: while the thread is stalled no further posts pile up
            // in its queue.
            if (Interlocked.CompareExchange(ref _asking, 1, 0) == 0)
                Dispatcher.UIThread.Post(() =>
                {
                    Interlocked.Exchange(ref _answered, Stopwatch.GetTimestamp());
                    Interlocked.Exchange(ref _asking, 0);
                }, DispatcherPriority.Send);

            long started = Stopwatch.GetTimestamp();
            Thread.Sleep(poll);

            // Slept for long, or the clock went: the gap measured now is not the thread's, it is
            // this machine's having been away — so whatever was mid-flight is forgotten.
            if (Stopwatch.GetElapsedTime(started) > poll + TimeSpan.FromSeconds(1))
            {
                Interlocked.Exchange(ref _answered, Stopwatch.GetTimestamp());
                stalledSince = null; meanwhile.Clear();
                continue;
            }

            TimeSpan gap = Stopwatch.GetElapsedTime(Interlocked.Read(ref _answered));
            // The poll is added to the limit because an answer may land just after a sleep began;
            // a stall is declared past 2.25 s.
            if (gap > Longest + poll)
            {
                // Set only once, backdated to the last answer, so the start is the real start of
                // the stall.
                stalledSince ??= DateTimeOffset.Now - gap;
                // Each poll adds what is running, so work that started and ended inside the stall
                // is still named.
                foreach (string running in Now()) if (!meanwhile.Contains(running)) meanwhile.Add(running);
            }
            else if (stalledSince is { } from)
            {
                Problems.Log(new UiStallException(
                    Describe(from, DateTimeOffset.Now - poll - from, meanwhile)));
                stalledSince = null; meanwhile.Clear();
            }
        }
    }

    /// <summary>The one line a stall is remembered by.</summary>
    public static string Describe(DateTimeOffset from, TimeSpan length, IReadOnlyList<string> running) =>
        $"The window did not answer for {length.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s " +
        $"from {from.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}. " +
        (running.Count == 0 ? "Nothing named was running." : "Running meanwhile: " + string.Join("; ", running) + ".");
}
