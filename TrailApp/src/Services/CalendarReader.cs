using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using Trail.Data;
using Trail.Engine.Calendar;

namespace TrailApp.Services;

/// Reads the calendars connections point at, from a web feed or from the device itself.
///
/// One read at a time; a second request waits rather than overlapping.
public sealed partial class CalendarReader
{
    private IDeviceCalendars? _device;
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes.
    /// </summary>
    public const long MostBytes = 10L * 1024 * 1024;
    public const string Unreachable = "unreachable";
    public const string NotACalendar = "notCalendar";
    public const string FolderAway = "folderAway";
    public const string NotAllowed = "notAllowed";
    public const string BadAddress = "badAddress";
    public const string NotHere = "notHere";
    public const string CalendarGone = "calendarGone";

    /// 30 seconds is as long as a person waits on a page before thinking it hung.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly Func<Uri, CancellationToken, Task<string>> _fetch;
    private readonly Func<DateTimeOffset> _now;
    private readonly SemaphoreSlim _one;
    private CancellationTokenSource? _running;

    public static CalendarReader Shared { get; } = new();

    /// <summary>
    /// This is shared by every reader in the process and kept only in memory, so it is lost when
    /// the process restarts.
    /// </summary>
    private static readonly ConcurrentDictionary<Guid, DateTimeOffset> ReadHere = new();

    public static readonly TimeSpan RecordEvery = TimeSpan.FromHours(6);

    private int _deviceChanged;

    public CalendarReader(Func<Uri, CancellationToken, Task<string>>? fetch = null, Func<DateTimeOffset>? now = null, IDeviceCalendars? device = null)
    {
        _device = device;
        _fetch = fetch ?? FetchAsync;
        _now = now ?? (() => DateTimeOffset.Now);
        // One permit makes reads run one after another.
        _one = new SemaphoreSlim(1, 1);
    }

    /// The device's calendars: the ones passed in, or else the platform's own.
    private IDeviceCalendars Device => _device ?? Platform.DeviceCalendars;

    /// The time this process last read the connection when that is later than the
    /// stored LastRead (or the stored one cannot be read); otherwise the stored LastRead.
    public static string LastReadOf(CalendarConnection connection)
    {
        // Prefers the in-process time when the stored LastRead does not parse, or when this
        // process read more recently. An equal time keeps the stored string.
        if (ReadHere.TryGetValue(connection.Uid, out var here)
            && !(DateTimeOffset.TryParse(connection.LastRead, CultureInfo.InvariantCulture,
                     DateTimeStyles.None, out var stored) && here <= stored))
        {
            // The offset-bearing invariant format parses back with the TryParse above.
            return here.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture);
        }
        return connection.LastRead;
    }

    /// <summary>Raised after a read that succeeded and found new, changed, answered
    /// or gone events.</summary>
    public event Action? Read;

    /// One read at a time. The result is recorded unless the folder is away.
    public async Task<ReadResult> ReadAsync(
        Workspace space, CalendarConnection connection, CancellationToken cancel = default)
    {
        // This wait happens before the try, so if it is cancelled it throws without releasing a
        // permit it never took.
        await _one.WaitAsync(cancel);
        try
        {
            var result = await ReadUnderGateAsync(space, connection, cancel);
            // A FolderAway read leaves the connection's stored state untouched. Every other
            // outcome, failures included, is recorded.
            if (result.Error != FolderAway) await RecordAsync(space, connection, result, cancel);
            // Failed reads and reads with nothing new, changed, answered or gone raise no event.
            if (!result.Failed && result.New + result.Changed + result.Answered + result.Gone > 0)
                Read?.Invoke();
            return result;
        }
        finally { _one.Release(); }
    }

    /// The occurrences between from and to, either from the device's calendar or from the
    /// connection's feed, with the feed's cancelled events; or the reason none could be read.
    private async Task<(Func<string, IReadOnlyList<CalendarOccurrence>> Occurrences,
        IReadOnlyList<CalendarOccurrence> Cancelled, string Error)> SourceAsync(
        CalendarConnection connection, string from, string to, CancellationToken cancel)
    {
        if (connection.IsDevice)
        {
            var device = Device;
            if (device is null)
                return (null!, Array.Empty<CalendarOccurrence>(), NotHere);
            var start = DateTime.ParseExact(from, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            // The end is exclusive, so one day is added to make the whole "to" day count. A "to"
            // day ends at the midnight that starts the next day.
            var end = DateTime.ParseExact(to, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(1);
            var found = device.Events(connection.Source, start, end);
            if (found is null)
                return (null!, Array.Empty<CalendarOccurrence>(), CalendarGone);
            var occurrences = DeviceEvents.Occurrences(found, from, to);
            return (_ => occurrences, Array.Empty<CalendarOccurrence>(), "");
        }

        var address = CalendarFeed.Address(connection.Source);
        if (address is null)
            return (null!, Array.Empty<CalendarOccurrence>(), BadAddress);

        string text;
        // Only network, timeout and IO failures become Unreachable, and only when the caller did
        // not cancel. A caller's cancellation still propagates as an exception.
        try
        {
            text = await _fetch(address, cancel);
        }
        catch (Exception err) when ((err is HttpRequestException or TaskCanceledException or IOException)
            && !cancel.IsCancellationRequested)
        {
            Problems.Log(err);
            return (null!, Array.Empty<CalendarOccurrence>(), Unreachable);
        }

        // This is only a cheap, case-insensitive check for a calendar marker before full parsing.
        if (!text.Contains("BEGIN:VCALENDAR", StringComparison.OrdinalIgnoreCase))
            return (null!, Array.Empty<CalendarOccurrence>(), NotACalendar);

        // The email is used when one is given; otherwise the feed's own owner is used, or an empty
        // string when the feed names none.
        return (email => CalendarImport.Read(text, from, to, TimeZoneInfo.Local.Id, email.Length > 0
                    ? email : CalendarImport.Owner(text) ?? ""),
            CalendarImport.Cancelled(text, from, to, TimeZoneInfo.Local.Id), "");
    }

    /// <summary>
    /// All counts are zero, and the reason goes in Error.
    /// </summary>
    private static ReadResult Failure(string why) => new(0, 0, 0, 0, why);

    /// Reads every calendar this device reads whose connection is due, and, when the device's
    /// calendars changed since the last look, every device calendar it reads.
    public async Task<int> ReadDueAsync(CancellationToken cancel = default)
    {
        var read = 0;
        // The flag is read and cleared in one step, so a change signalled during this pass sets it
        // again for the next pass instead of being lost.
        var changed = Interlocked.Exchange(ref _deviceChanged, 0) == 1;
        foreach (var space in AppServices.Spaces)
        {
            IReadOnlyList<CalendarConnection> connections;
            await using (var db = space.OpenDb())
                connections = await Calendars.ConnectionsAsync(db, cancel);
            var device = space.Device.Profile.DeviceId;
            // Only connections assigned to this device are read. Device calendars are also read
            // when the change flag was set, even if they are not due.
            foreach (var connection in connections
                .Where(c => c.Reader == device
                    && (CalendarFeed.Due(LastReadOf(c), _now.Invoke()) || (c.IsDevice && changed))))
            {
                await ReadAsync(space, connection, cancel);
                read += 1;
            }
        }
        return read;
    }

    /// Marks the device's calendars as changed, so the next look reads them.
    public void DeviceChanged() => Interlocked.Exchange(ref _deviceChanged, 1);

    /// Starts reading what is due every minute, after a short wait, and listens for the
    /// device's calendars changing. Does nothing when already started.
    public void Start()
    {
        if (_running is not null) return;
        var running = new CancellationTokenSource();
        _running = running;
        var device = Device;
        if (device is not null) device.Changed += DeviceChanged;
        _ = Task.Run(async () =>
        {
            // Cancelling during the first wait ends the loop before any read.
            try { await Task.Delay(TimeSpan.FromSeconds(20), running.Token); } catch { return; }
            using var timer = new PeriodicTimer(TimeSpan.FromMinutes(1));
            while (!running.IsCancellationRequested)
            {
                try { await ReadDueAsync(running.Token); }
                catch (OperationCanceledException) { return; }
                catch (Exception err) { Problems.Log(err); }
                // A false result means the timer was disposed, so the loop ends.
                try { if (!await timer.WaitForNextTickAsync(running.Token)) return; }
                catch (OperationCanceledException) { return; }
            }
        }, running.Token);
    }

    /// Fetches a feed; anything but a plain OK, or a body larger than MostBytes, fails.
    private static async Task<string> FetchAsync(Uri address, CancellationToken cancel)
    {
        // Reading only the headers first lets the declared size be rejected before the body is
        // downloaded.
        using var response = await Http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancel);
        if (response.StatusCode != HttpStatusCode.OK)
            throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}", null, response.StatusCode);
        if (response.Content.Headers.ContentLength is > MostBytes)
            throw new HttpRequestException("The calendar is larger than the app reads.");
        // A body with no declared length is still capped here, because buffering beyond MostBytes
        // throws.
        await response.Content.LoadIntoBufferAsync(MostBytes, cancel);
        return await response.Content.ReadAsStringAsync(cancel);
    }
}
