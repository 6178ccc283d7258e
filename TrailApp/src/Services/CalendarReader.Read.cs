using System.Globalization;
using System.Text.Json;
using Trail.Data;
using Trail.Engine.Calendar;

namespace TrailApp.Services;

public sealed partial class CalendarReader
{
    /// The connection's occurrences of the coming weeks put into its calendar, the way a file import
    /// puts them: compared with what the calendar last brought in, written through the space's writer,
    /// and kept as the calendar's last import. Runs under the gate.
    private async Task<ReadResult> ReadUnderGateAsync(
        Workspace space, CalendarConnection connection, CancellationToken cancel)
    {
        var (from, to) = CalendarFeed.Range(DateOnly.FromDateTime(_now().LocalDateTime));
        var (occurrences, cancelled, error) = await SourceAsync(connection, from, to, cancel);
        if (error.Length > 0) return Failure(error);
        try
        {
            await using var db = space.OpenDb();
            if (space.WriterFor(db) is not { } writer) return Failure(NotAllowed);
            var calendar = (await Calendars.CalendarsAsync(db, cancel)).FirstOrDefault(c => c.Uid == connection.Calendar);
            if (calendar is null) return Failure(CalendarGone);
            var now = occurrences(calendar.Email);
            var before = CalendarIntake.Overlap(calendar.LastImport, from, to);
            var plan = await CalendarIntake.PlanAsync(db, calendar.Uid, now, before, cancelled, cancel);
            await CalendarIntake.WriteAsync(writer, plan, calendar.Uid, connection.Source, cancel);
            await writer.EditAsync(Calendars.Family, calendar.Uid, new Dictionary<string, JsonElement>
            {
                ["lastImport"] = Calendars.History(from, to, now),
            }, cancel);
            return CalendarIntake.Counted(plan);
        }
        catch (Exception e) when (Problems.FolderAway(e))
        {
            return Failure(FolderAway);
        }
    }

    /// When and how the connection was last read, kept on the connection. A read that found nothing,
    /// as the one before it did, is written down only every <see cref="RecordEvery"/>, so a feed read
    /// every quarter of an hour does not add a change to sync each time; this process still knows it.
    private async Task RecordAsync(
        Workspace space, CalendarConnection connection, ReadResult result, CancellationToken cancel)
    {
        var now = _now();
        ReadHere[connection.Uid] = now;
        if (result == connection.LastResult && !result.Failed
            && result.New + result.Changed + result.Answered + result.Gone == 0
            && DateTimeOffset.TryParse(connection.LastRead, CultureInfo.InvariantCulture, DateTimeStyles.None, out var stored)
            && now - stored < RecordEvery)
            return;
        await using var db = space.OpenDb();
        if (space.WriterFor(db) is not { } writer) return;
        await writer.EditAsync(Calendars.ConnectionFamily, connection.Uid, new Dictionary<string, JsonElement>
        {
            ["lastRead"] = JsonSerializer.SerializeToElement(
                now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture)),
            ["lastResult"] = Calendars.Result(result),
        }, cancel);
    }
}
