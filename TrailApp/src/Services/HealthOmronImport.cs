using System.Globalization;
using Trail.Data;
using Trail.Engine.Health;

namespace TrailApp.Services;

/// <summary>
/// Brings measurements exported from the OMRON app or from mySugr into the
/// health book, without entering one that is already held a second time.
/// </summary>
public static class HealthOmronImport
{
    /// <summary>
    /// What an import did: how many measurements were new, how many already
    /// held were filled in from the file, how many held ones were matched and
    /// left as they were, and how many were left out for what is broken in
    /// them; with the export's own count of averages and of other rows.
    /// </summary>
    public sealed record Result(int Added, int Filled, int Held, int Refused, int Averaged, int OtherRows);

    /// <summary>
    /// The clock's reading, in the zone it was read in — which is this device's
    /// zone now: OMRON works off the device's clock.
    /// </summary>
    public static DateTimeOffset Moment(string local)
    {
        // Minutes are the finest unit read; no seconds, no offset in the text.
        var parsed = DateTime.ParseExact(local, "yyyy-MM-dd'T'HH:mm", CultureInfo.InvariantCulture);
        // The offset is the one this zone has at that wall time, so a summer reading keeps its
        // summer offset; a time skipped or repeated at a clock change still gets a single offset.
        return new DateTimeOffset(parsed, TimeZoneInfo.Local.GetUtcOffset(parsed));
    }

    /// <summary>
    /// Measurements from the OMRON app. Each gets the id its key stands for,
    /// so one already brought in answers again to itself.
    /// </summary>
    public static async Task<Result> ImportAsync(Workspace space, OmronExport export,
        IReadOnlyList<Reading> held, Guid person)
    {
        var items = export.Readings.Select(item =>
        {
            // The first and last readings of a measurement bound the window another source's
            // record may fall in to count as the same.
            var first = Moment(item.First);
            var last = Moment(item.Local);
            // The stored moment is the last reading, so a record matched later is compared against
            // that.
            return (HealthStore.OmronReadingId(item.Key),
                item.Reading with { Person = person, At = Readings.WriteMoment(last) }, first, last);
        });
        var (added, filled, kept, refused) = await ImportAsync(space, items, held, "omron");
        return new Result(added, filled, kept, refused, export.Averaged, export.OtherRows);
    }

    /// <summary>
    /// Entries from mySugr, including the ones its own devices put in.
    /// </summary>
    public static async Task<Result> ImportAsync(Workspace space, MySugrExport export,
        IReadOnlyList<Reading> held, Guid person)
    {
        var items = export.Readings.Select(item =>
        {
            // A hand entry carries no offset; the zone the clock now reads in.
            var parsed = DateTime.ParseExact(item.Local, "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
            // An entry with its own offset keeps it; only one without falls back to this device's
            // zone.
            var moment = new DateTimeOffset(parsed,
                item.Offset ?? TimeZoneInfo.Local.GetUtcOffset(parsed));
            // One moment serves as both ends of the window, as a mySugr entry is a single reading.
            return (HealthStore.MySugrReadingId(item.Key),
                item.Reading with { Person = person, At = Readings.WriteMoment(moment) }, moment, moment);
        });
        var (added, filled, kept, refused) = await ImportAsync(space, items, held, "mysugr");
        // mySugr exports report no averages, so that count is always zero here.
        return new Result(added, filled, kept, refused, Averaged: 0, export.OtherRows);
    }

    /// <summary>
    /// The shared rule both inputs follow. A file may be brought in again and
    /// again: a measurement already held under its id, or one of another
    /// source that is the same measurement, is filled in from the file where
    /// something is missing and otherwise kept; a new one is entered only
    /// when it has no problem.
    /// </summary>
    private static async Task<(int Added, int Filled, int Held, int Refused)> ImportAsync(
        Workspace space, IEnumerable<(Guid Id, Reading Reading, DateTimeOffset First, DateTimeOffset Last)> items,
        IReadOnlyList<Reading> held, string source)
    {
        // ToDictionary throws on a duplicate id, so the held list must hold each id once.
        var byId = held.ToDictionary(r => r.Id);
        // Records of this same source are never claimed by likeness, only by id; otherwise a
        // second reading close in time would fold into the first.
        var others = held.Where(r => r.Source != source).ToList();
        var (added, filled, kept, refused) = (0, 0, 0, 0);
        foreach (var (id, read, first, last) in items)
        {
            // A measurement brought in before answers to this id again.
            if (byId.GetValueOrDefault(id) is { } again)
            {
                // A null filling means the file adds nothing the held record lacks.
                var filling = OmronCsv.Fill(again, read);
                if (filling is not null)
                {
                    await HealthData.SaveReadingAsync(space, filling, again);
                    filled++;
                }
                else { kept++; }
                continue;
            }
            // Otherwise the closest record of another source that is the same
            // measurement (OmronCsv.IsSame tells which) is claimed the same way.
            if (others.Where(r => OmronCsv.IsSame(r, read, first, last))
                        .OrderBy(r => (r.Moment - last).Duration()).FirstOrDefault() is { } claimed)
            {
                if (OmronCsv.Fill(claimed, read) is { } same)
                {
                    await HealthData.SaveReadingAsync(space, same, claimed);
                    filled++;
                }
                else
                {
                    kept++;
                }
                continue;
            }
            // Only a measurement without a problem is entered.
            if (Readings.Problem(read) is null)
            {
                // A new record takes the id derived from the export's key, so the next import
                // finds it through byId.
                await HealthData.SaveReadingAsync(space, read with { Id = id }, null);
                added++;
            }
            else
            {
                // A refused measurement is not stored, so importing the same file again counts it
                // as refused again.
                refused++;
            }
        }
        return (added, filled, kept, refused);
    }
}
