using System;
using System.IO;
using System.Linq;
using Trail.Sync;

namespace TrailApp.Services;

/// <summary>
/// Turns anything the app fails at into something said, and keeps the detail where a bug report
/// can lift it: to stderr, and to a log beside the database.
/// </summary>
public static class Problems
{
    /// <summary>Raised with each new message. The renderer owns where it shows — the crumb, a
    /// banner, wherever — so the core never learns specific text belongs somewhere.</summary>
    public static event Action<string>? Reported;
    /// <summary>
    /// Holds the text of the most recent report, and stays empty until the first non-null fault
    /// arrives.
    /// </summary>
    public static string Last { get; private set; } = "";

    /// <summary>Where the detail is kept, beside the database. Worth knowing as soon as something
    /// goes wrong, so the interface can hand it to the person instead of losing it.</summary>
    public static string LogFile => Path.Combine(AppServices.AppFolder, "errors.log");

    /// <summary>
    /// Faults arising anywhere the app itself doesn't put — `async void` handlers, tasks nobody
    /// waits on, a thread that throws. Without this they close the window with no trace.
    /// </summary>
    public static void Watch()
    {
        // Whatever AppServices left in FolderNote is logged before any handler is attached, so it
        // never reaches Reported or Last.
        if (AppServices.FolderNote is { } note) Log(new IOException(note));

        // The UI thread's own net, for what nothing else will.
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Report(e.Exception);
            e.Handled = true;   // reported, shown — don't take the whole app down with it
        };
        // Tasks nobody awaits.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Report(e.Exception);
            e.SetObserved();
        };
        // ExceptionObject may not be an Exception; the cast then gives null and Report drops it.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Report(e.ExceptionObject as Exception);
    }

    public static void Report(Exception? error)
    {
        // Null is ignored, so nothing is logged or raised for it.
        if (error is null) return;
        Log(error);
        // Last is set before the event fires, so handlers reading Last see this message.
        Last = Describe(error);
        Reported?.Invoke(Last);
    }

    /// <summary>What goes in the crumb.</summary>
    public static string Describe(Exception? error) =>
        FolderAway(error)
            ? TrailApp.Localization.Loc.T("error.FolderAway")
            : $"{error!.GetType().Name}: {error.Message}";

    /// <summary>
    /// Walks inner exceptions and every branch of an AggregateException, so a wrapped FolderAway
    /// fault anywhere in the chain still gets the localized text.
    /// </summary>
    public static bool FolderAway(Exception? error) => error switch
    {
        HouseholdException { Error: HouseholdError.FolderAway } => true,
        AggregateException a => a.InnerExceptions.Any(FolderAway),
        null => false,
        _ => FolderAway(error.InnerException),
    };

    /// <summary>Always to stderr, and best-effort to the log beside the database: a put-aside
    /// profile opens read-only, and refusing to report the original fault over the log's own could
    /// only hide it further.</summary>
    public static void Log(Exception error)
    {
        var detail = error.ToString();
        Console.Error.WriteLine("TRAILAPP ERROR " + detail);
        // Each entry is a round-trip timestamp, the full detail, then a blank line to separate
        // entries.
        try { File.AppendAllText(LogFile, $"{DateTimeOffset.Now:O}\n{detail}\n\n"); }
        catch { }
    }
}
